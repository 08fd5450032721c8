using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Ixvitor.Core.Swis;

/// <summary>
/// The certificate a SolarWinds SWIS endpoint presents. A self-signed lab certificate is
/// untrusted, and a normal SWIS request would just fail with an opaque SSL error. We capture
/// it so the user can see what they are about to trust, rather than blindly accepting it.
/// </summary>
public sealed record ServerCertificate(
    string Subject,
    string Issuer,
    string Thumbprint,
    DateTime NotAfter,
    bool TrustedBySystem,
    string Problems)
{
    public bool Expired => NotAfter < DateTime.Now;

    /// <summary>The thumbprint as conventional colon-separated pairs (AA:BB:CC…).</summary>
    public string DisplayThumbprint =>
        string.Join(":", Enumerable.Range(0, Thumbprint.Length / 2).Select(i => Thumbprint.Substring(i * 2, 2)));

    /// <summary>Connect over TLS and read the certificate the server presents.</summary>
    public static async Task<ServerCertificate> FetchAsync(string host, int port, CancellationToken ct = default)
    {
        // A certificate that isn't trusted stops the TLS handshake, so we read it in the
        // validation callback — which runs on every connection, trusted or not.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One ten-second budget covers both the TCP connect and the TLS handshake, since both use
        // this token.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the ten-second limit fired; cancellation by the caller's token is
            // not caught here and propagates.
            throw new SwisConnectionException(
                $"Timed out connecting to {host}:{port}. Check the server name, port and network.", null);
        }
        catch (SocketException e)
        {
            throw new SwisConnectionException(
                $"Could not reach {host}:{port} ({e.SocketErrorCode}). Check the server name, port and network.", e);
        }

        X509Certificate2? captured = null;
        var errors = SslPolicyErrors.None;
        await using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, cert, _, policyErrors) =>
            {
                // A new X509Certificate2 is built so this method owns it; it is disposed below
                // once its fields are read.
                if (cert is not null) captured = new X509Certificate2(cert);
                errors = policyErrors;
                // Returning true lets the handshake finish even with policy errors, which are kept
                // in errors instead.
                return true;       // proceed — we're inspecting, not transferring data
            });

        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host
            }, timeout.Token);
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
        {
            throw new SwisConnectionException(
                $"{host}:{port} did not complete a secure (TLS) connection. Is this the SolarWinds API port?", e);
        }

        // Stays null if the callback never ran or was given no certificate.
        if (captured is null)
            throw new SwisConnectionException($"{host}:{port} did not present a certificate.", null);

        using (captured)
        {
            // TrustedBySystem is true only when the handshake reported no policy errors.
            return new ServerCertificate(captured.Subject, captured.Issuer, captured.Thumbprint,
                captured.NotAfter, TrustedBySystem: errors == SslPolicyErrors.None, Describe(errors));
        }
    }

    private static string Describe(SslPolicyErrors errors)
    {
        // A trusted certificate gets an empty Problems string.
        if (errors == SslPolicyErrors.None) return "";
        var parts = new List<string>();
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            parts.Add("it isn't issued by an authority this PC trusts (often a self-signed lab certificate)");
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            parts.Add("its name doesn't match the server address");
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            parts.Add("no certificate was provided");
        return string.Join("; ", parts);
    }
}
