/*
 * Turns what a user types or pastes into a host and SWIS port. A full URL keeps only its host and
 * falls back to the default API port. A bare "host:port" is split on its single colon. Anything
 * else is taken whole as the host with the default port. Failures return false with a user-facing
 * message in error.
 */
namespace Ixvitor.Core.Swis;

/// <summary>A SolarWinds server's API address.</summary>
public sealed record ServerAddress(string Host, int Port, string? Note)
{
    public const int DefaultSwisPort = 17774;

    public override string ToString() => $"{Host}:{Port}";

    public static bool TryParse(string? input, out ServerAddress address, out string error)
    {
        // Both out values are set before any return, so a failed parse still hands back an empty
        // host on the default port, and callers must check the result.
        address = new ServerAddress("", DefaultSwisPort, null);
        error = "";
        var s = (input ?? "").Trim();
        if (s.Length == 0)
        {
            error = "Enter the SolarWinds server name or IP address.";
            return false;
        }

        string? note = null;

        if (s.Contains("://", StringComparison.Ordinal))
        {
            // Pasted web address: keep the host, swap the port for the API port. A non-default port is
            // only kept when it's one of the API ports.
            if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                error = "That doesn't look like a valid server address.";
                return false;
            }
            var port = DefaultSwisPort;
            // A pasted console link on its scheme's default port, such as https with no port, has
            // IsDefaultPort true, so the second branch adds the note and the port becomes 17774. A
            // URL already on 17774 or 17778 keeps that port and gets no note.
            if (!uri.IsDefaultPort && (uri.Port == DefaultSwisPort || uri.Port == 17778))
                port = uri.Port;
            else if (!uri.IsDefaultPort || uri.Scheme is "http" or "https")
                note = $"Using the SolarWinds API port {DefaultSwisPort} (the address you pasted is the web console).";
            address = new ServerAddress(uri.Host, port, note);
            return true;
        }

        var host = s;
        var swisPort = DefaultSwisPort;

        // "hostname:17774" or "10.0.0.5:17774". (An IPv6 address contains multiple colons; leave those alone.)
        var colon = s.LastIndexOf(':');
        if (colon > 0 && s.IndexOf(':') == colon)
        {
            host = s[..colon];
            if (!int.TryParse(s[(colon + 1)..], out swisPort) || swisPort is < 1 or > 65535)
            {
                error = "The port must be a number between 1 and 65535.";
                return false;
            }
        }

        if (host.Any(char.IsWhiteSpace) || host.Contains('/'))
        {
            error = "Server names can't contain spaces or slashes.";
            return false;
        }

        address = new ServerAddress(host, swisPort, note);
        return true;
    }
}
