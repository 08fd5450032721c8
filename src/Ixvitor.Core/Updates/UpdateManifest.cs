using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Ixvitor.Core.Licensing;

namespace Ixvitor.Core.Updates;

/// <summary>
/// What the downloads site says about the newest Ixvitor - trusted only once its signature verifies,
/// so that neither a man in the middle nor a compromised web host can speak for it.
/// </summary>
/// <remarks>
/// <para>
/// <b>The signature is the only thing that makes the site worth anything.</b> Everything in this file
/// is the website telling Ixvitor to run something, and the site is not the machine the installer runs
/// on: a tampered DNS answer, a tampered server, a redirect through somewhere that is not ours - any one
/// of them would otherwise get an executable running with the user's privileges. So the manifest is
/// signed under a <see cref="UpdateKeys"/> key, and <see cref="TryRead"/> is unforgiving: one byte off,
/// or a link anywhere but <see cref="DownloadHost"/>, and it is treated as if it were never fetched.
/// </para>
/// </remarks>
public sealed record UpdateManifest(Version Version, Uri Url, string Sha256, long Size, string Notes,
    DateTime PublishedUtc)
{
    /// <summary>
    /// The payload must declare this kind, so another document signed in the same envelope format
    /// isn't taken for a manifest.
    /// </summary>
    public const string Kind = "ixvitor-update";
    public const string KeyId = "update-1";

    /// <summary>The only host a manifest may point at - the signature makes this worth the name.</summary>
    public const string DownloadHost = "downloads.ralnorel.example";

    /// <summary>The address Ixvitor asks by default.</summary>
    public const string ManifestUrl = "https://" + DownloadHost + "/ixvitor-update.json";

    /// <summary>Reads and checks a manifest; <c>null</c> unless the signature verifies and every field
    /// is sound.</summary>
    public static UpdateManifest? TryRead(string? text, IReadOnlyDictionary<string, ECDsa> keys)
    {
        // Blank text is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var envelope = SignedEnvelope.Parse(text);
            // The key id is checked before the signature is verified, and only this id is
            // accepted.
            if (envelope.KeyId != KeyId || !envelope.Verify(keys)) return null;
            var p = envelope.PayloadJson();
            if ((string?)p["kind"] != Kind) return null;
            if (!Version.TryParse((string?)p["version"], out var version)) return null;

            if (!Uri.TryCreate((string?)p["url"], UriKind.Absolute, out var url) ||
                url.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(url.Host, DownloadHost, StringComparison.OrdinalIgnoreCase) ||
                !url.IsDefaultPort)
                return null;                                      // not our download server -> ignored

            // The hash is lowercased to match the lowercase hex DownloadAsync computes. 64 hex
            // digits make the 32-byte SHA-256.
            var sha = ((string?)p["sha256"] ?? "").ToLowerInvariant();
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) return null;

            // A missing size reads as 0 and is rejected. This also keeps the progress division in
            // DownloadAsync safe.
            var size = (long?)p["size"] ?? 0;
            if (size <= 0) return null;
            // An unreadable date doesn't reject the manifest. It leaves DateTime.MinValue.
            DateTime.TryParse((string?)p["published"], null, DateTimeStyles.RoundtripKind, out var published);
            // Kept as three numbers, as every caller writes it: the site may write 0.9 for 0.9.0.
            return new UpdateManifest(Normal(version), url, sha, size, (string?)p["notes"] ?? "", published.ToUniversalTime());
        }
        catch (Exception e) when (e is LicenseFormatException or FormatException or InvalidOperationException)
        {
            // Malformed envelopes and field values make the manifest count as not sent at all. Any
            // other exception propagates.
            return null;
        }
    }

    /// <summary>The manifest's fields as a JSON document.</summary>
    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind,
        ["version"] = Version.ToString(3),
        ["url"] = Url.ToString(),
        ["sha256"] = Sha256,
        ["size"] = Size,
        ["notes"] = Notes,
        ["published"] = PublishedUtc.ToString("O"),
        ["keyId"] = KeyId,
    };

    /// <summary>True when this build is below the manifest. A missing build number is treated as
    /// <c>.0</c> on both sides and the revision is ignored: the website writes <c>0.8.14</c>, the build
    /// carries four numbers, and <c>0.8.14.0</c> is not newer than the <c>0.8.14</c> it stood for.</summary>
    public bool IsNewerThan(Version current) => Normal(Version) > Normal(current);

    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}

/// <summary>The public key that update manifests are checked against.</summary>
public static class UpdateKeys
{
    /// <summary>
    /// The dictionary key must equal UpdateManifest.KeyId.
    /// </summary>
    public static IReadOnlyDictionary<string, ECDsa> Embedded { get; } = LicenseKeys.Load(new Dictionary<string, string>
    {
        ["update-1"] = Update,
    });

    /// <summary>True when a public key is built in; without one, update checks do nothing.</summary>
    public static bool Configured => Embedded.Count > 0;

    private const string Update = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERkGMXeVrVXOyVkLlWy2UZ20PtKH/xFgZi2WdhVAX+D/wIMx2heAYEVT2xKvurc0PnNC8bDUdGvxvBDFr57Gp9g==";
}

/// <summary>One asking of the website.</summary>
public enum UpdateOutcome
{
    /// <summary>Nothing was asked — this build has no key to read the answer with.</summary>
    NotSetUp,
    /// <summary>The site didn't answer: no network, the name didn't resolve, it was too slow.</summary>
    Unreachable,
    /// <summary>The site answered but its notice is not signed — ignored outright.</summary>
    NotTrusted,
    /// <summary>
    /// The running build is the same as, or newer than, the manifest.
    /// </summary>
    UpToDate,
    /// <summary>
    /// Only this outcome carries a non-null Newer.
    /// </summary>
    Available,
}

/// <param name="Newer">The verified notice - non-null only for <see cref="UpdateOutcome.Available"/>.</param>
/// <param name="Outcome">Why the check ended the way it did.</param>
/// <param name="Message">Said in plain words, so it can be shown unedited.</param>
public sealed record UpdateCheck(UpdateManifest? Newer, UpdateOutcome Outcome, string Message);
