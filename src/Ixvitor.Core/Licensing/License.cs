using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Licensing;

/// <summary>
/// A one-time purchase, tied to named SolarWinds instances and to a time window.
/// </summary>
/// <param name="Instances">
/// The instances this license may run on. The quantity is the number of instances -
/// every production SolarWinds server you want to manage with Ixvitor.
/// </param>
public sealed record License(
    string LicenseId,
    string Customer,
    string Email,
    string Edition,
    IReadOnlyList<LicensedInstance> Instances,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    int TermYears,
    string Notes,
    string KeyId)
{
    /// <summary>
    /// Written by ToJson and required by FromFile, so changing it rejects every license already
    /// issued.
    /// </summary>
    public const string Product = "Ixvitor";
    public const string EvaluationEdition = "Evaluation";

    /// <summary>Evaluation if the edition says so, otherwise paid.</summary>
    public LicenseKind Kind =>
        string.Equals(Edition, EvaluationEdition, StringComparison.OrdinalIgnoreCase)
            ? LicenseKind.Evaluation
            : LicenseKind.Paid;

    /// <summary>How many instances the license covers.</summary>
    public int Quantity => Instances.Count;

    /// <summary>Whether this license covers the given instance fingerprint.</summary>
    public bool Covers(string fingerprint) =>
        Instances.Any(i => InstanceFingerprint.Same(i.Fingerprint, fingerprint));

    /// <summary>How long the license runs, in wording fit for a person to read.</summary>
    public string TermText => Kind == LicenseKind.Evaluation
        ? $"Evaluation, {(int)System.Math.Round((ExpiresUtc - IssuedUtc).TotalDays)} days"
        : $"{TermYears} year{(TermYears == 1 ? "" : "s")}";

    /// <summary>
    /// Dates are written as yyyy-MM-dd, so the time of day is lost and reading them back gives
    /// midnight UTC.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["licenseId"] = LicenseId,
        ["product"] = Product,
        ["edition"] = Edition,
        ["customer"] = Customer,
        ["contactEmail"] = Email,
        ["issued"] = IssuedUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        ["expires"] = ExpiresUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        ["termYears"] = TermYears,
        ["instances"] = new JsonArray(Instances.Select(i => (JsonNode)new JsonObject
        {
            ["fingerprint"] = i.Fingerprint,
            ["label"] = i.Label
        }).ToArray()),
        ["notes"] = Notes,
        ["keyId"] = KeyId
    };

    /// <summary>Read a license from its exact text, or say why it isn't valid.</summary>
    public static License FromFile(
        string text,
        IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> keys)
    {
        // The signature is checked before any payload field is read, so nothing from a file that
        // fails verification ever becomes a License.
        var envelope = SignedEnvelope.Parse(text);
        if (!envelope.Verify(keys))
            throw new LicenseFormatException("The license file's signature isn't valid. It may have been changed after it was issued.");

        var payload = envelope.PayloadJson();
        // A missing product reads as null and fails this check. The comparison ignores case.
        if (!string.Equals((string?)payload["product"], Product, StringComparison.OrdinalIgnoreCase))
            throw new LicenseFormatException("This license is for a different product.");

        try
        {
            // A missing or non-array "instances" gives an empty list, so the license covers no
            // instance instead of failing to load.
            var instances = (payload["instances"] as JsonArray) ?? [];
            // Only the id is required. A missing customer becomes empty, edition "Standard" and
            // termYears 0. Instances may be objects or bare strings, and entries with an empty
            // fingerprint are dropped.
            return new License(
                (string?)payload["licenseId"] ?? throw new LicenseFormatException("The license has no id."),
                (string?)payload["customer"] ?? "",
                (string?)payload["contactEmail"],
                (string?)payload["edition"] ?? "Standard",
                [.. instances.Select(i => i is JsonObject o
                        ? new LicensedInstance((string?)o["fingerprint"] ?? "", (string?)o["label"])
                        : new LicensedInstance((string?)i ?? "", null))
                    .Where(i => i.Fingerprint.Length > 0)],
                Date((string?)payload["issued"]),
                Date((string?)payload["expires"]),
                (int?)payload["termYears"] ?? 0,
                (string?)payload["notes"],
                envelope.KeyId);
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentNullException)
        {
            // Only parse and conversion errors are turned into this message. The missing-id
            // LicenseFormatException above passes through with its own text.
            throw new LicenseFormatException("The license contents are damaged.");
        }
    }

    /// <summary>
    /// A missing date throws FormatException, which FromFile reports as damaged contents. A value
    /// with no zone is taken as UTC, so a bare yyyy-MM-dd becomes midnight UTC.
    /// </summary>
    private static DateTime Date(string? s) => DateTime.Parse(
        s ?? throw new FormatException(),
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
}
