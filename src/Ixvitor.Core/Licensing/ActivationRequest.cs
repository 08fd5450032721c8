using System.Text.RegularExpressions;

namespace Ixvitor.Core.Licensing;

/// <summary>
/// What the admin sends to get a licence: which instance this is, and what it's called
/// in SolarWinds.
///
/// The name is here so the key-generation side has something to print (which is what
/// makes it impossible to mix two customers up) and so a licence that somehow comes
/// out wrong can be traced back to who it went out to.
/// </summary>
public sealed partial record ActivationRequest(string Fingerprint, string ServerName)
{
    /// <summary>
    /// The same literal is repeated in CodePattern; change both together, or Parse will reject
    /// every code ToCode produces.
    /// </summary>
    public const string Prefix = "IXVITOR-REQ-1.";

    public static ActivationRequest For(string serverName) =>
        new(InstanceFingerprint.Compute(serverName), serverName.Trim());

    public string ToCode()
    {
        byte[] name = System.Text.Encoding.UTF8.GetBytes(ServerName);

        // The name goes in as base64url, so a dot or space in a server name can't break the
        // dot-separated layout that CodePattern matches.
        return Prefix + InstanceFingerprint.Normalize(Fingerprint) + "." + Base64Url.Encode(name);
    }

    /// <exception cref="LicenseFormatException">The text isn't one of these codes.</exception>
    public static ActivationRequest Parse(string code)
    {
        // Whitespace is stripped first, so a code that was wrapped or split across lines when
        // pasted still matches.
        Match m = CodePattern().Match(new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray()));
        if (!m.Success)
        {
            throw new LicenseFormatException("That isn't a Ixvitor request code. Copy it again from Help > License.");
        }

        byte[] raw;
        try
        {
            raw = Base64Url.Decode(m.Groups[2].Value);
        }
        catch (FormatException)
        {
            throw new LicenseFormatException("The request code is damaged. Copy it again from Help > License.");
        }

        string name = System.Text.Encoding.UTF8.GetString(raw).Trim();
        if (name.Length is 0 or > 255)
        {
            throw new LicenseFormatException("The request code appears to be altered. Copy it again from Help > License.");
        }

        // The name is display data, but if the fingerprint doesn't check out the code has
        // been edited, and that's worth saying rather than generating against it.
        if (!InstanceFingerprint.Same(m.Groups[1].Value, InstanceFingerprint.Compute(name)))
        {
            throw new LicenseFormatException("The request code appears to be altered. Copy it again from Help > License.");
        }

        // Lower case, which is the form Compute produces and Normalize compares in.
        return new ActivationRequest(m.Groups[1].Value.ToLowerInvariant(), name);
    }

    [GeneratedRegex(@"^IXVITOR-REQ-1\.([0-9a-fA-F]{64})\.([A-Za-z0-9_-]+)$")]
    private static partial Regex CodePattern();
}
