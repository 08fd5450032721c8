using System.Net.Http.Json;
using System.Security.Cryptography;
using Ixvitor.Core.Logging;

namespace Ixvitor.Core.Updates;

/// <summary>
/// Asks the downloads site whether a newer Ixvitor exists, and judges the answer: the signed manifest
/// must verify, point at the download host, carry a sane version and checksum, or it is ignored -
/// and when it asks us to move, the file behind the link is downloaded and held against that checksum
/// before a byte of it is run.
/// </summary>
public sealed class UpdateChecker(HttpClient http, IReadOnlyDictionary<string, ECDsa>? keys = null, AppLog? log = null)
{
    private const string Source = "Updates";
    private readonly IReadOnlyDictionary<string, ECDsa> _keys = keys ?? UpdateKeys.Embedded;
    private readonly AppLog _log = log ?? AppLog.Instance;

    /// <summary>Where the signed update notice is fetched from.</summary>
    public string ManifestUrl { get; init; } = UpdateManifest.ManifestUrl;

    /// <summary>Asks once, quietly. Honest about every way it goes wrong - there is no network, the
    /// site did not answer, the notice is not ours - because an update check that lies is worse than
    /// one that says nothing.</summary>
    public async Task<UpdateCheck> CheckAsync(Version current, CancellationToken ct = default)
    {
        // No request is made without a key, since no answer could be verified.
        if (_keys.Count == 0)
        {
            _log.Debug(Source, "Update check skipped: no update key is built in yet.");
            return new UpdateCheck(null, UpdateOutcome.NotSetUp,
                "Updates aren't switched on in this version yet.");
        }

        try
        {
            // The link means both the caller's token and the 8-second limit can stop the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var text = await http.GetStringAsync(ManifestUrl, timeout.Token);
            // TryRead returns null for every failure (signature, host, fields), so all of them are
            // reported as NotTrusted.
            var manifest = UpdateManifest.TryRead(text, _keys);
            if (manifest is null)
            {
                _log.Warning(Source, "The update notice on the downloads site isn't signed by Cydevex Software, "
                                     + "so it was ignored.");
                return new UpdateCheck(null, UpdateOutcome.NotTrusted,
                    "The update notice on the website isn't signed by Cydevex Software, so it was ignored.");
            }
            // An equal version counts as up to date.
            if (!manifest.IsNewerThan(current))
            {
                _log.Debug(Source, $"Up to date ({current.ToString(3)}; newest is {manifest.Version.ToString(3)}).");
                return new UpdateCheck(null, UpdateOutcome.UpToDate,
                    $"Ixvitor {current.ToString(3)} is the newest version.");
            }
            _log.Info(Source, $"Ixvitor {manifest.Version.ToString(3)} is available (this is {current.ToString(3)}).");
            return new UpdateCheck(manifest, UpdateOutcome.Available,
                $"Ixvitor {manifest.Version.ToString(3)} is available.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate. Timeouts arrive here as
            // TaskCanceledException and are reported as Unreachable. Any other exception
            // propagates.
            _log.Debug(Source, $"Update check skipped ({e.Message}).");
            return new UpdateCheck(null, UpdateOutcome.Unreachable,
                "Couldn't reach ralnorel.example to check for updates.");
        }
    }

    /// <summary>
    /// Fetches the update into <paramref name="folder"/> and proves it is the file the manifest
    /// names - the size first, because that is the cheap way to notice the site sent something else
    /// entirely, then the SHA-256, which is inside the signed manifest the download was chosen by.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest m, string folder, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(folder);
        // An existing installer for the same version is replaced by the move below.
        var path = Path.Combine(folder, "Ixvitor-Setup-" + m.Version.ToString(3) + ".exe");
        // Bytes go to the .part file first, so a file with the .exe name has always passed the
        // checks.
        var partial = path + ".part";
        try
        {
            // ResponseHeadersRead streams the body, so the size limit can stop an oversized
            // download early.
            using (var response = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var file = File.Create(partial);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    total += read;
                    // Cut off at the promised size: a site that keeps sending never gets to fill the disk.
                    if (total > m.Size)
                        throw new UpdateException("The download is bigger than the release it should be, so it was thrown away.");
                    // The hash covers exactly the bytes written, so the file never has to be read
                    // back.
                    sha.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // This reports a fraction from 0 to 1: 40 MB of an 80 MB release reports 0.5.
                    // TryRead guarantees Size > 0.
                    progress?.Report((double)total / m.Size);
                }
                if (total != m.Size)
                    throw new UpdateException("The download was incomplete, so it was thrown away. Try again.");
                // Lowercase hex is compared with the manifest's value, which TryRead has already
                // lowercased.
                if (Convert.ToHexStringLower(sha.GetHashAndReset()) != m.Sha256)
                    throw new UpdateException("The download doesn't match the signed release, so it was thrown away. "
                                              + "Nothing was installed.");
            }

            // The using block has closed the file by this point, so the move isn't blocked by our
            // own handle.
            File.Move(partial, path, overwrite: true);
            _log.Success(Source, $"Downloaded and checked Ixvitor {m.Version.ToString(3)} "
                                 + $"({(double)m.Size / (1024 * 1024):0.0} MB).");
            return path;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // UpdateExceptions thrown above don't match the filter and pass through unchanged. The
            // finally still removes the .part file.
            var why = e is HttpRequestException { StatusCode: { } status } ? $"the downloads site answered {(int)status} {status}" : e.Message;
            throw new UpdateException("Couldn't download the update (" + why + "). Nothing was installed.");
        }
        finally
        {
            // A thrown-away download is thrown AWAY - a .part left beside the installer is an invitation
            // to run it by mistake later.
            try { if (File.Exists(partial)) File.Delete(partial); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>A download that wouldn't check out - said in words a person can act on.</summary>
public sealed class UpdateException(string message) : Exception(message);
