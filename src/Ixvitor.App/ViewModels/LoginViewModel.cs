using System.ComponentModel;
using Ixvitor.App.Services;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ixvitor.App.ViewModels;

/// <summary>Everything on the login page: pre-filled form, certificate review and Connect.</summary>
/// <remarks>
/// Index: fields · startup (SavedLogin) · Connect (incl. TOFU logic) · Remember · trust prompts.
/// </remarks>
public sealed partial class LoginViewModel : ObservableObject
{
    private const string Source = "Login";
    private string? _trustedThumbprint; // certificate trusted for this session — in memory only
    /// <summary>The encrypted local config file.</summary>
    private readonly LocalSettings _settings = LocalSettings.Load();

    // Fields — pre-filled from the last login.
    [ObservableProperty] private bool _rememberMe;
    [ObservableProperty] private bool _certificateChanged;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error, _note;
    [ObservableProperty] private ServerCertificate? _pendingCertificate;
    [ObservableProperty] private string _server = "", _username = "", _busyText = "";

    public LoginViewModel()
    {
        // The server is always pre-filled. The username is pre-filled only when Remember Me was
        // on.
        _server = _settings.Server ?? "";
        _rememberMe = _settings.RememberMe;
        if (_settings.RememberMe)
            _username = _settings.Username ?? "";
    }

    /// <summary>If Remember Me saved a login, its credentials — so the app can sign in by itself.</summary>
    public (string Username, string Password)? SavedLogin()
    {
        // Saved credentials are keyed by server, so without a saved server there is nothing to
        // look up.
        if (!_settings.RememberMe || string.IsNullOrWhiteSpace(_settings.Server)) return null;
        try { return CredentialStore.Read(_settings.Server); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.Runtime.InteropServices.ExternalException)
        {
            // Not fatal: the login screen shows the server, asks for the password once and remembers it again.
            AppLog.Instance.Warning(Source, $"Couldn't read the saved login ({ex.Message}).");
            return null;
        }
    }

    /// <summary>Set once a connection succeeds — read by MainWindow to open the main views.</summary>
    public Session? Session { get; private set; }

    // Connect (incl. TOFU)
    public async Task<LoginOutcome> ConnectAsync(string password, bool passwordIsSaved = false)
    {
        Error = null;
        Note = null;

        if (!ServerAddress.TryParse(Server, out var address, out var problem))
        {
            Error = problem;
            return LoginOutcome.NotSent;
        }
        Note = address!.Note; // ports and https:// are ours — spelled out, not silently accepted

        // The username must have non-blank text, but the password is checked only for emptiness,
        // so a password made of spaces is still sent.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(password))
        {
            Error = "Enter your username and password.";
            return LoginOutcome.NotSent;
        }

        IsBusy = true;
        // Separates failures before any credentials left this PC, such as the certificate fetch,
        // from failures after. Only the latter give SentAndFailed, and only then is a saved
        // password deleted.
        bool credentialsSent = false;
        try
        {
            BusyText = "Checking the server's certificate…";
            var certificate = await ServerCertificate.FetchAsync(address.Host, address.Port);

            // A certificate Windows already trusts is never pinned and never prompts. Only the
            // others go through the thumbprint check.
            var pinned = !certificate.TrustedBySystem;
            // Trust is stored per host and port, e.g. "host:443", so another port on the same host
            // needs its own trust.
            var serverKey = $"{address.Host}:{address.Port}";

            // Seed this session from the saved trust if it still matches the certificate.
            var savedThumbprint = _settings.TrustedCertificates.GetValueOrDefault(serverKey);
            // A thumbprint the user accepted earlier in this session takes precedence over the
            // saved one.
            if (pinned && Same(savedThumbprint, certificate.Thumbprint) && _trustedThumbprint is null)
                _trustedThumbprint = certificate.Thumbprint;

            // No credentials are sent. The user has to trust the certificate, then ConnectAsync
            // runs again.
            if (pinned && !Same(_trustedThumbprint, certificate.Thumbprint))
            {
                CertificateChanged = savedThumbprint is not null; // different from the one we trusted before
                if (CertificateChanged)
                    AppLog.Instance.Warning(Source, $"The certificate for {address} CHANGED since it was trusted (was {savedThumbprint}, now {certificate.Thumbprint}). Asking the user.");
                else
                    AppLog.Instance.Warning(Source, $"Certificate for {address} isn't trusted by Windows: {certificate.Problems}. Asking the user.");
                PendingCertificate = certificate;
                return LoginOutcome.NotSent;
            }

            BusyText = "Verifying your credentials…";
            credentialsSent = true;
            // The client is bound to the pinned thumbprint. It gets null when Windows trusts the
            // certificate.
            var client = await SwisClient.ConnectAsync(
                address, Username.Trim(), password,
                certificateThumbprint: pinned ? certificate.Thumbprint : null);

            Session = new Session(client, address, pinned) { PinnedThumbprint = pinned ? certificate.Thumbprint : null };
            // Remember runs only after the server accepted the login.
            Remember(serverKey, pinned ? certificate.Thumbprint : null, password);
            return LoginOutcome.Success;
        }
        catch (Exception ex) when (ex is SwisAuthException or SwisConnectionException or SwisRequestException)
        {
            // Nothing reached the server, so the password doesn't need retyping.
            if (!credentialsSent) { Error = ex.Message; AppLog.Instance.Error(Source, ex.Message); return LoginOutcome.NotSent; }
            Error = ex is SwisAuthException ? ex.Message : ex.Message + " Re-enter the password to try again.";
            if (passwordIsSaved && ex is SwisAuthException)
            {
                // A password that no longer works must not be replayed on every start.
                CredentialStore.Delete(Server.Trim());
                Error += " The saved password was removed; type it again.";
                AppLog.Instance.Warning(Source, "The saved password was rejected and has been removed.");
            }
            return LoginOutcome.SentAndFailed;
        }
        finally { IsBusy = false; }
    }

    /// <summary>A login succeeded: keep the form and, if asked, credentials + trusted certificate.</summary>
    private void Remember(string certKey, string? pinnedThumbprint, string password)
    {
        // The server and the Remember Me choice are saved either way, so the form is pre-filled
        // next time.
        _settings.Server = Server.Trim();
        _settings.RememberMe = RememberMe;
        // A thumbprint is saved only with Remember Me. Otherwise the trust lasts for this session
        // only.
        if (RememberMe && pinnedThumbprint is not null)
            _settings.TrustedCertificates[certKey] = pinnedThumbprint;

        try
        {
            if (RememberMe)
            {
                _settings.Username = Username.Trim();
                CredentialStore.Save(_settings.Server, _settings.Username, password); // DPAPI: this user, this machine
            }
            else
            {
                _settings.Username = null;
                // Turning Remember Me off deletes any password stored for this server.
                CredentialStore.Delete(_settings.Server);
            }
        }
        catch (Exception ex) when (ex is Win32Exception or DllNotFoundException) // no Credential Manager off Windows
        {
            AppLog.Instance.Warning(Source, $"Couldn't save the login in Windows Credential Manager ({ex.Message}).");
        }
        // Settings are saved even when Credential Manager failed.
        _settings.Save();
    }

    /// <summary>"Forget me": wipes the saved login.</summary>
    public void ForgetLogin()
    {
        // Saved certificate trust is kept; only the login is wiped.
        if (!string.IsNullOrWhiteSpace(_settings.Server))
            CredentialStore.Delete(_settings.Server);
        _settings.RememberMe = false;
        _settings.Username = null;
        _settings.Save();
        RememberMe = false;
    }

    /// <summary>
    /// Null never matches, not even null against null. Thumbprints compare without regard to case.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>User accepted the certificate: trust it for this session and retry.</summary>
    public void TrustPendingCertificate()
    {
        if (PendingCertificate is null) return;
        // Kept in memory only. It is written to settings by Remember after a successful login with
        // Remember Me.
        _trustedThumbprint = PendingCertificate.Thumbprint;
        AppLog.Instance.Info(Source, $"User trusted certificate {PendingCertificate.DisplayThumbprint} for this session.");
        PendingCertificate = null;
        CertificateChanged = false;
    }

    public void RejectPendingCertificate()
    {
        // The session's trusted thumbprint is left as it was.
        PendingCertificate = null;
        CertificateChanged = false;
        Error = "Connection cancelled: the server's certificate wasn't trusted.";
    }
}
