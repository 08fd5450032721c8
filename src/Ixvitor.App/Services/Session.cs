using Ixvitor.Core.Licensing;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.Services;

/// <summary>One sign-in: the client, where it points, and what the pages learn about the server on the way.</summary>
public sealed class Session : IDisposable
{
    /// <param name="certificatePinned">The certificate was trusted by the user, not Windows; the client already pins it.</param>
    /// <param name="backupFolder">Where map backups go; the user's Documents\Ixvitor\Backups unless given.</param>
    public Session(ISwis client, ServerAddress address, bool certificatePinned, string? backupFolder = null)
    {
        // Client has to be set before the IsDemo check below, which reads it.
        Client = client;
        Address = address;
        Maps = new MapRepository(client, backupFolder);

        // A real server stays read-only until the licence check says otherwise.
        if (!IsDemo)
            client.WritesBlockedBy = "Checking the license…";
    }

    public ISwis Client { get; }
    public ServerAddress Address { get; }

    /// <summary>The certificate the user trusted at sign-in; settings keep it only when Remember Me is on.</summary>
    public string? PinnedThumbprint { get; init; }

    /// <summary>
    /// Local time, taken when the session is built.
    /// </summary>
    public DateTime ConnectedAt { get; } = DateTime.Now;
    public bool IsDemo => Client is DemoSwis;
    public MapRepository Maps { get; }

    public string? SolarWindsVersion { get; set; }

    /// <summary>Why signing in to the web console failed, if it did (shown by the Write panel).</summary>
    public string? WebSignInFailure { get; set; }

    /// <summary>Writes follow the licence on a real connection, and in the demo only when it asks for one.
    /// Only Full opens them; a check that couldn't identify the server (null) keeps them shut with <paramref name="problem"/>.</summary>
    public void ApplyLicense(LicenseStatus? status, string? problem)
    {
        // A demo that doesn't ask for a licence keeps whatever write state its client already has.
        if (IsDemo && !DemoMode.RequireLicense) return;
        // No status means the check couldn't identify the server, so problem is used if given.
        // Full clears the block, and any other mode uses the status's own reason.
        Client.WritesBlockedBy = status is null
            ? problem ?? "The license couldn't be checked for this server."
            : status.Mode == LicenseMode.Full ? null : status.ReadOnlyReason;
    }

    /// <summary>
    /// Only the client is disposed, and only when it implements IDisposable.
    /// </summary>
    public void Dispose() => (Client as IDisposable)?.Dispose();
}
