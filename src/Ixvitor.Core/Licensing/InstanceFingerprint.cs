using System.Text;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Licensing;

/// <summary>
/// Which SolarWinds instance the app is talking to, as a fingerprint.
///
/// The identity has to be something all polling engines agree on: the primary
/// server's name, read from SWIS (Orion.Engines), so the licence ends up bound to
/// the instance rather than to a name someone typed.
///
/// It's a fingerprint rather than the name because the name is what Ixvitor shows
/// people and what the licence is printed for; the fingerprint is what's actually
/// checked.
/// </summary>
public static class InstanceFingerprint
{
    /// <param name="primaryServerName">Orion.Engines' ServerName for the ServerType 'Primary' engine.</param>
    public static string Compute(string primaryServerName) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("ixvitor-v1|" + primaryServerName.Trim().ToLowerInvariant()))).ToLowerInvariant();

    /// <summary>
    /// Whether two fingerprints are the same instance. Compared the way <see cref="Short"/>
    /// writes them, so a fingerprint typed back in upper case is still the one it was.
    /// </summary>
    public static bool Same(string a, string b) => Normalize(a) == Normalize(b);

    /// <summary>Lower case, hex digits only — the form fingerprints are compared and stored in.</summary>
    public static string Normalize(string fp) => new(fp.Where(char.IsAsciiHexDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>A short form for showing to people, e.g. <c>93F7-1FB9-A01F-E083</c>.</summary>
    public static string Short(string fp)
    {
        string hex = Normalize(fp).ToUpperInvariant();

        // Only the first 16 hex digits are shown: a 64-digit fingerprint becomes four groups of
        // four. Anything shorter comes back unhyphenated.
        return hex.Length >= 16 ? string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4))) : hex;
    }

    /// <summary>
    /// Which instance is on the other end of <paramref name="swis"/> right now: the
    /// engine whose ServerType is 'Primary', or else the one with the lowest engine ID.
    /// </summary>
    public static async Task<(string Fingerprint, string ServerName)> ReadAsync(
        ISwis swis,
        CancellationToken ct = default)
    {
        IReadOnlyList<System.Text.Json.Nodes.JsonObject> rows;
        try
        {
            // If this query fails, it is retried without ServerType. Those rows then have no
            // ServerType, so the Primary match below finds nothing and the lowest EngineID is
            // used.
            rows = await swis.QueryAsync("SELECT EngineID, ServerName, ServerType FROM Orion.Engines", null, ct);
        }
        catch (SwisRequestException)
        {
            // Without ServerType, the engine with the lowest ID is taken as the primary.
            rows = await swis.QueryAsync("SELECT EngineID, ServerName FROM Orion.Engines", null, ct);
        }

        // If several rows say Primary, the first in the returned order wins. The lowest-ID
        // fallback also applies when no row says Primary at all.
        System.Text.Json.Nodes.JsonObject? primary =
            rows.FirstOrDefault(r => string.Equals((string?)r["ServerType"], "Primary", StringComparison.OrdinalIgnoreCase))
            ?? rows.OrderBy(r => Json.Int(r["EngineID"])).FirstOrDefault();

        // Reached only when the query returned no rows.
        if (primary is null)
        {
            throw new LicenseFormatException("SolarWinds didn't report its polling engines, so this instance can't be identified for licensing.");
        }

        // A missing ServerName counts as empty. The name is returned trimmed, matching what
        // Compute hashes, and Compute also lower-cases it, so case doesn't change the fingerprint.
        string name = ((string?)primary["ServerName"] ?? "").Trim();
        if (name.Length == 0)
        {
            throw new LicenseFormatException("SolarWinds didn't report its primary server's name, so this instance can't be identified for licensing.");
        }

        return (Compute(name), name);
    }
}
