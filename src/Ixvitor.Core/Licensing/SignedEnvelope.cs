using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Licensing;

/// <summary>The file shape: a JSON object whose payload and signature are base64url strings.
/// The signature signs the payload's exact UTF-8 bytes — no re-serialisation anywhere,
/// so there's nothing for a later reader to canonicalise differently.</summary>
public sealed record SignedEnvelope(byte[] Payload, byte[] Signature)
{
    public const int Format = 1;

    public string ToText() => new JsonObject
    {
        ["format"]    = Format,
        ["payload"]   = Base64Url.Encode(Payload),
        ["signature"] = Base64Url.Encode(Signature),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    public static SignedEnvelope Parse(string text)
    {
        try
        {
            // Pasted surrounding whitespace is ignored; anything but a JSON object with format 1
            // is refused.
            var root = JsonNode.Parse(text.Trim()) as JsonObject;
            if (root is null || (int?)root["format"] != Format)
                throw new LicenseFormatException("This isn't a Ixvitor license file.");
            // A missing field decodes to zero bytes instead of throwing.
            return new(Base64Url.Decode((string?)root["payload"] ?? ""),
                       Base64Url.Decode((string?)root["signature"] ?? ""));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            throw new LicenseFormatException("The license file is damaged or incomplete.");
        }
    }

    public JsonObject PayloadJson()
    {
        try { return JsonNode.Parse(Encoding.UTF8.GetString(Payload)) as JsonObject
                     ?? throw new LicenseFormatException("The license contents are damaged."); }
        catch (JsonException) { throw new LicenseFormatException("The license contents are damaged."); }
    }

    /// <summary>Peeked before any key lookup so the verifier knows which pin to test against.
    /// A forged kid doesn't gain anything — the signature test below is what decides.</summary>
    public string KeyId => (string?)PayloadJson()["keyId"] ?? "";

    /// <summary>False if the signature doesn't check out. Key ids not in the pin list → unverifiable, never "valid with a warning to the caller".</summary>
    public bool Verify(IReadOnlyDictionary<string, ECDsa> keys)
    {
        try
        {
            // An unknown key id gives false; an unreadable payload throws from KeyId and also ends
            // as false.
            return keys.TryGetValue(KeyId, out var k) && k.VerifyData(Payload, Signature, HashAlgorithmName.SHA256);
        }
        catch (LicenseFormatException) { return false; }
    }

    /// <summary>Vendor-side only.</summary>
    public static SignedEnvelope Sign(ECDsa privateKey, JsonObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        return new(bytes, privateKey.SignData(bytes, HashAlgorithmName.SHA256));
    }
}

/// <summary>RFC 4648 §5, so the serial survives mail systems, tickets and forms without mangling.</summary>
public static class Base64Url
{
    public static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string text)
    {
        // Whitespace is stripped so text wrapped across lines still decodes.
        var s = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray())
                .TrimEnd('=').Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: 6 chars get 2 "=", 8 get none; a remainder of 1 still throws
        // FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
