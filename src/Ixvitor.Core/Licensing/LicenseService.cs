using System.Net.Http;
using System.Security.Cryptography;

namespace Ixvitor.Core.Licensing;

/// <summary>
/// License state for the SolarWinds instance Ixvitor is pointed at.
///
/// Revocations come from two places: one shipped with the program (works offline,
/// updated with each release) and optionally the <see cref="OnlineRevocationsUrl"/>
/// (catches revocations sooner, online only). The union is used, so nothing the
/// program or the site knows about is forgotten.
/// </summary>
public sealed class LicenseService
{
    private const string Source = "License";

    private readonly Logging.AppLog _log;
    private readonly string _shipped;
    private readonly Func<DateTime>? _pcClock;

    public LicenseService(LicenseStore store,
        IReadOnlyDictionary<string, ECDsa>? keys = null,
        string? shippedRevocations = null,
        Func<DateTime>? pcClock = null,
        Logging.AppLog? log = null)
    {
        // When no clock is given, DateTime.UtcNow is read at each check.
        _pcClock = pcClock;
        Keys = keys ?? LicenseKeys.Embedded;
        Store = store;
        _log = log ?? Logging.AppLog.Instance;
        // The shipped list is read once, here. A missing resource leaves it null, so only a
        // downloaded list applies.
        _shipped = shippedRevocations ?? ReadShipped();
    }

    public IReadOnlyDictionary<string, ECDsa> Keys { get; }
    public LicenseStore Store { get; }

    /// <summary>
    /// Where to look for a revocation list published online. Blank turns the
    /// check off; it never fails license validation either way.
    /// </summary>
    public static string? OnlineRevocationsUrl { get; set; } =
        "https://cydevexsoftware.example/revoked.json";

    /// <summary>
    /// Revocations Ixvitor currently trusts, from the build plus any downloaded
    /// copy. A downloaded copy can't outvote the one inside the program: both are
    /// signed, and both are unioned, so it can only add.
    /// </summary>
    public RevocationList Revocations => RevocationList.Union(
        RevocationList.TryRead(_shipped, Keys),
        RevocationList.TryRead(File.Exists(Store.OnlineRevocationsFile)
            ? File.ReadAllText(Store.OnlineRevocationsFile) : null, Keys));

    /// <summary>Work out the license state for the instance Ixvitor points at.</summary>
    public async Task<LicenseStatus> CheckAsync(Swis.ISwis swis, CancellationToken ct = default)
    {
        var (fingerprint, server) = await InstanceFingerprint.ReadAsync(swis, ct);

        var (solarWindsUtc, databaseUtc) = await TrustedClock.ReadSolarWindsAsync(swis, ct);
        // Taking the latest of four clocks means winding back any one of them doesn't extend a
        // license. Recording it means a later check never starts earlier than this one.
        var trustedNow = TrustedClock.Latest((_pcClock ?? (() => DateTime.UtcNow)).Invoke(), Store.LastSeenUtc, solarWindsUtc, databaseUtc);
        Store.RecordSeen(trustedNow);

        var status = LicenseEvaluator.Evaluate(Store.ReadAll(), Keys, fingerprint, server, trustedNow, Revocations);
        _log.Info(Source, $"{status.State}: {status.Message} (instance {fingerprint})");
        foreach (var problem in status.Problems)
            _log.Warning(Source, problem);
        return status;
    }

    /// <summary>
    /// Download the online revocation list if one is published, merging it in.
    /// Silent on every failure: offline is a normal state and must not block Ixvitor.
    /// Returns whether anything new was learned.
    /// </summary>
    public async Task<bool> RefreshOnlineAsync(HttpClient http, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(OnlineRevocationsUrl))
            return false;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Eight seconds at most, and still cancelled by the caller's token. Either
            // cancellation lands in the catch below and returns false.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));

            var text = await http.GetStringAsync(OnlineRevocationsUrl, timeout.Token);
            // A list that fails its signature check reads as null and is never saved.
            var incoming = RevocationList.TryRead(text, Keys);
            if (incoming is null)
                return false;

            var existingFile = File.Exists(Store.OnlineRevocationsFile)
                ? File.ReadAllText(Store.OnlineRevocationsFile) : null;
            var existing = RevocationList.TryRead(existingFile, Keys);
            // Only a strictly newer list replaces the cached one, so replaying an older or equal
            // list changes nothing.
            if (existing is not null && existing.GeneratedUtc >= incoming.GeneratedUtc)
                return false;

            // Revocations re-reads the cached file on every access, so this count before the write
            // and the one after differ by exactly what the new file adds.
            var before = Revocations.Revoked.Count;
            Directory.CreateDirectory(Store.Folder);
            // The raw signed text is saved, so it is verified again on every read rather than
            // trusted once.
            await File.WriteAllTextAsync(Store.OnlineRevocationsFile, text, ct);
            var added = Revocations.Revoked.Count - before;
            if (added > 0)
                _log.Info(Source, $"Revocation list updated ({added} more revoked).");
            // A newer list with no new entries is still saved, but reports false.
            return added > 0;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // Debug level, because being offline is a normal state.
            _log.Debug(Source, $"Online revocation check skipped ({e.Message}).");
            return false;
        }
    }

    private static string? ReadShipped()
    {
        // This name must match the embedded resource's name. If it doesn't, the stream is null and
        // no shipped list applies.
        using var stream = typeof(LicenseService).Assembly
            .GetManifestResourceStream("Ixvitor.Licensing.revocations.json");
        return stream is null ? null : new StreamReader(stream).ReadToEnd();
    }
}
