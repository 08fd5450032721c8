using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Licensing;

/// <summary>The kill switch: a signed list of serials that must stop working.</summary>
public sealed record RevocationList(DateTime GeneratedUtc, IReadOnlySet<string> Revoked)
{
    /// <summary>
    /// Case-insensitive like every set built here, so letter case never decides a match.
    /// </summary>
    public static RevocationList Empty { get; } = new(DateTime.MinValue, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    public const string ListName = "ixvitor-revoked";

    public bool IsRevoked(string licenseId) => Revoked.Contains(licenseId);

    /// <summary>Null when the text isn't a signed list at all. Callers keep their cached copy when that happens.</summary>
    public static RevocationList? TryRead(string text, IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> keys)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var envelope = SignedEnvelope.Parse(text);
            if (!envelope.Verify(keys)) return null;
            var j = envelope.PayloadJson();
            // Checked after the signature, so a validly signed payload of another kind is refused
            // as a list.
            if ((string?)j["list"] != ListName) return null;
            // No "revoked" array reads as an empty list; non-string entries are dropped.
            var items = j["revoked"] as JsonArray ?? new JsonArray();
            return new(
                DateTime.TryParse(
                    (string?)j["generated"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var g)
                    ? g.ToUniversalTime() : DateTime.MinValue,
                items
                  .Select(n => (string?)n).OfType<string>()
                  .ToHashSet(StringComparer.OrdinalIgnoreCase));
        }
        catch (LicenseFormatException) { return null; }
    }

    /// <summary>Union: revocation is sticky. A serial on any of the lists stays revoked.</summary>
    public static RevocationList Union(params RevocationList[] lists)
    {
        // Null arguments are skipped; lists with MinValue dates lose to any dated one in Max.
        var all = lists.OfType<RevocationList>().ToList();
        if (all.Count == 0) return Empty;
        return new(all.Max(l => l.GeneratedUtc),
                   all.SelectMany(l => l.Revoked).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sorted so the same set always serialises identically.
    /// </summary>
    public JsonObject ToJson(string keyId) => new()
    {
        ["list"]      = ListName,
        ["version"]   = 1,
        ["generated"] = GeneratedUtc.ToString("O"),
        ["revoked"]   = new JsonArray(Revoked.Order(StringComparer.OrdinalIgnoreCase).Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
        ["keyId"]     = keyId,
    };
}
