/*
 * Checks that UpdateManifest.TryRead accepts a signed manifest only when its payload is unchanged
 * and its key is known, and that a two-part version is normalised when written back.
 */
using System.Security.Cryptography;
using System.Text;
using Ixvitor.Core.Licensing;
using Ixvitor.Core.Updates;
using Xunit;

namespace Ixvitor.Tests;

public class UpdateManifestTests
{
    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void TryRead_trusts_only_an_untouched_manifest_signed_by_a_known_key(bool tampered, bool otherKey, bool trusted)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = new UpdateManifest(new Version(1, 2, 3), new Uri($"https://{UpdateManifest.DownloadHost}/ixvitor-1.2.3.exe"),
            new string('a', 64), 1000, "Fixes", new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc));
        var signed = SignedEnvelope.Sign(otherKey ? other : key, manifest.ToJson());
        // Altering the payload after signing makes the signature fail to match it.
        if (tampered)
            signed = signed with { Payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed.Payload).Replace("1.2.3", "1.2.4")) };

        // Only the first key is registered, under UpdateManifest.KeyId, so a manifest signed with
        // the other key has no trusted key.
        var read = UpdateManifest.TryRead(signed.ToText(), new Dictionary<string, ECDsa> { [UpdateManifest.KeyId] = key });

        // A row counts as trusted only when TryRead returns a manifest equal to the original.
        Assert.Equal(trusted, read == manifest);
    }

    [Fact]
    public void A_manifest_whose_version_has_two_parts_is_read_and_written_back()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var json = new UpdateManifest(new Version(1, 2, 0), new Uri($"https://{UpdateManifest.DownloadHost}/ixvitor-1.2.exe"),
            new string('a', 64), 1000, "Fixes", new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc)).ToJson();
        // The version is replaced before signing, so the signature covers "1.2".
        json["version"] = "1.2";

        var read = UpdateManifest.TryRead(SignedEnvelope.Sign(key, json).ToText(), new Dictionary<string, ECDsa> { [UpdateManifest.KeyId] = key });

        // Read as 1.2 and written back with three parts as "1.2.0".
        Assert.Equal("1.2.0", (string?)read!.ToJson()["version"]);
    }
}
