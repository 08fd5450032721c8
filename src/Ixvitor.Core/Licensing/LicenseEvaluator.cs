/*
 * Turns license file texts into a single LicenseStatus for one SolarWinds instance. Each text is
 * parsed and signature-checked by License.FromFile, and each failure's message is kept as a
 * problem. Licenses covering the fingerprint are kept, revoked ones are dropped, and the one with
 * the latest expiry is then tested against the trusted clock in order: future issue date, expired,
 * expiring soon, valid. The first test that matches decides the state.
 */
using System.Security.Cryptography;

namespace Ixvitor.Core.Licensing;

/// <summary>License files plus keys, into what Ixvitor should do about license.</summary>
public static class LicenseEvaluator
{
    public static LicenseStatus Evaluate(
        IEnumerable<string> licenseFiles,
        IReadOnlyDictionary<string, ECDsa> keys,
        string fingerprint,
        string serverName,
        DateTime trustedNowUtc,
        RevocationList revocations)
    {
        var problems = new List<string>();

        // The helper captures the problems list, so parse failures are reported alongside any
        // state, even when another file parsed and is valid.
        LicenseStatus Of(LicenseState state, License? license, string message) =>
            new(state, license, fingerprint, serverName, trustedNowUtc, message, problems);

        var parsed = new List<License>();
        foreach (var file in licenseFiles)
        {
            try { parsed.Add(License.FromFile(file, keys)); }
            catch (LicenseFormatException e) { problems.Add(e.Message); }
        }

        // An empty input gives Unlicensed. Invalid is chosen only when files existed but none
        // parsed.
        if (parsed.Count == 0)
            return Of(
                problems.Count > 0 ? LicenseState.Invalid : LicenseState.Unlicensed,
                null,
                problems.Count > 0 ? "The license file on this PC isn't valid." : "Ixvitor isn't licensed yet.");

        var ours = parsed.Where(l => l.Covers(fingerprint)).ToList();
        var live = ours.Where(l => !revocations.IsRevoked(l.LicenseId)).ToList();

        if (live.Count == 0)
        {
            // Every covering license was revoked, and the first one in input order is the one
            // reported.
            if (ours.Count > 0)
                return Of(LicenseState.Revoked, ours[0], $"License {ours[0].LicenseId} was revoked (refunded or withdrawn). Contact Cydevex Software.");
            // No parsed license covers this fingerprint, so the one expiring last is attached for
            // display.
            return Of(LicenseState.WrongInstance, parsed.MaxBy(l => l.ExpiresUtc),
                $"The license on this PC is for a different SolarWinds server than {serverName} ({InstanceFingerprint.Short(fingerprint)}).");
        }

        var license = live.MaxBy(l => l.ExpiresUtc)!;
        // The issue date may run up to two days ahead of the trusted time. Issued three days ahead
        // is Invalid, one day ahead passes.
        if (license.IssuedUtc > trustedNowUtc.AddDays(2))
            return Of(LicenseState.Invalid, license, "The license's issue date is in the future; check this PC's date and time.");

        var evaluation = license.Kind == LicenseKind.Evaluation;
        if (trustedNowUtc >= license.ExpiresUtc)
            return Of(LicenseState.Expired, license,
                evaluation
                    ? $"The evaluation ended on {license.ExpiresUtc:d}. Buy a license to keep making changes."
                    : $"The license ended on {license.ExpiresUtc:d}.");

        var left = license.ExpiresUtc - trustedNowUtc;
        if (left <= LicenseStatus.WarnBefore)
        {
            // Partial days round up. With 1.2 days left this shows "2 days", and with 0.5 days it
            // shows "1 day".
            var days = (int)Math.Ceiling(left.TotalDays);
            var when = $"{days} day{(days == 1 ? "" : "s")}, on {license.ExpiresUtc:d}";
            return Of(LicenseState.ExpiringSoon, license,
                evaluation
                    ? $"Evaluation license for {license.Customer}: it ends in {when}. Buy a license to keep making changes."
                    : $"The license ends in {when}. Renew to keep making changes.");
        }

        return Of(LicenseState.Valid, license,
            evaluation
                ? $"Evaluation license for {license.Customer} until {license.ExpiresUtc:d}."
                : $"Licensed to {license.Customer} until {license.ExpiresUtc:d}.");
    }
}
