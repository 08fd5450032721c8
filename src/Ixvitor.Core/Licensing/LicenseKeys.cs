using System.Security.Cryptography;

namespace Ixvitor.Core.Licensing;

/// <summary>
/// Public keys kept in the program, by id.
///
/// Two keys, two jobs. The master key is the one <c>IxvitorLicense</c> signs with
/// and the online key is the one the licensing web site signs with; a license
/// names which one. Ixvitor trusts both, so retiring one never strands the files
/// already out there.
///
/// The private halves never leave the build machine and the server. If one leaks,
/// issue a new release with the other key, stop signing with the leaked one, and
/// from then on its files fail - which is exactly what it is there for.
/// </summary>
public static class LicenseKeys
{
    /// <summary>
    /// Only the public halves, as Base64 SubjectPublicKeyInfo, are in the program.
    /// </summary>
    private const string Master = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHu5tusG9ELvZF+J8f/4YsNrfJZS2CfR4dxWc6auHa4SY1Kp2gmKQNxQWYZ0SaSmHqq9eToVqqrv9vxpmIqOJVw==";
    private const string Online = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE//HPj9wDExQ/BGyqAEDXp410JMA7Wpc7jSfblv2a5qOv0phihMQ78BGduzhEin/PbmfoiEStZSGgWO/uP2t3XA==";

    /// <summary>
    /// These ids must match the key id a license names. Renaming one leaves its licenses signed by
    /// an unknown key.
    /// </summary>
    public static IReadOnlyDictionary<string, ECDsa> Embedded { get; } = Load(new()
    {
        ["master-1"] = Master,
        ["online-1"] = Online
    });

    /// <summary>Load keys from the built-in map, ignoring any that don't parse.</summary>
    public static IReadOnlyDictionary<string, ECDsa> Load(Dictionary<string, string> publicKeys)
    {
        var keys = new Dictionary<string, ECDsa>();
        foreach (var (id, base64) in publicKeys)
        {
            try
            {
                // Each key gets its own ECDsa instance. Embedded holds them for the life of the
                // program.
                var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
                keys[id] = ecdsa;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                // A key that won't read simply isn't in the app. Licenses signed with
                // it are then "signed by an unknown key", which is the honest answer.
            }
        }
        // May be empty if no key parses, and then every signature check fails.
        return keys;
    }
}
