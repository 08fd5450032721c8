/*
 * Checks LicenseEvaluator case by case: each row changes one thing (days left, server fingerprint,
 * revocation or signing key) and expects a state and a mode. The licence is signed, written to a
 * fresh store folder, read back and judged at a fixed time, so the expiry results are the same on
 * every run.
 */
using System.Security.Cryptography;
using Ixvitor.Core.Licensing;
using Xunit;

namespace Ixvitor.Tests;

public class LicenseTests
{
    static readonly DateTime Now = new(2025, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    static readonly string Here = InstanceFingerprint.Compute("orion-main");

    [Theory]
    [InlineData(365, false, false, false, LicenseState.Valid, LicenseMode.Full)]
    [InlineData(30, false, false, false, LicenseState.ExpiringSoon, LicenseMode.Full)]
    [InlineData(0, false, false, false, LicenseState.Expired, LicenseMode.ReadOnly)]
    [InlineData(365, true, false, false, LicenseState.WrongInstance, LicenseMode.ReadOnly)]
    [InlineData(365, false, true, false, LicenseState.Revoked, LicenseMode.Locked)]
    [InlineData(365, false, false, true, LicenseState.Invalid, LicenseMode.ReadOnly)]
    public void Evaluate_decides_the_state_and_mode(int daysLeft, bool otherServer, bool revoked, bool unknownKey,
        LicenseState state, LicenseMode mode)
    {
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The licence starts ten days before Now, so a daysLeft of 0 ends today, which counts as
        // expired, and 30 counts as expiring soon.
        var license = new License("IXV-1", "Acme", "it@acme.example", "Standard",
            [new LicensedInstance(otherServer ? InstanceFingerprint.Compute("orion-other") : Here, "Orion")],
            Now.Date.AddDays(-10), Now.Date.AddDays(daysLeft), 1, "", "test-1");

        var store = new LicenseStore(Directory.CreateTempSubdirectory("ixvitor-lic").FullName);
        File.WriteAllText(Path.Combine(store.Folder, "acme" + LicenseStore.Extension),
            SignedEnvelope.Sign(unknownKey ? stranger : trusted, license.ToJson()).ToText());
        // Revocation lists this licence's id, IXV-1; the other rows use the empty list.
        var revocations = revoked ? new RevocationList(Now, new HashSet<string> { "IXV-1" }) : RevocationList.Empty;

        // Only test-1 is trusted, so a stranger's signature reads as Invalid.
        var status = LicenseEvaluator.Evaluate(store.ReadAll(), new Dictionary<string, ECDsa> { ["test-1"] = trusted },
            Here, "orion-main", Now, revocations);

        Assert.Equal((state, mode), (status.State, status.Mode));
        Directory.Delete(store.Folder, true);
    }
}
