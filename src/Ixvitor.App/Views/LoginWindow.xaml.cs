using System.Windows;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Wpf.Ui.Controls;

namespace Ixvitor.App.Views;

public partial class LoginWindow : FluentWindow
{
    private string? _savedPassword;   // the keyring password that pre-filled the box
    private string? _savedFor;        // …and the server it was saved for
    private LogWindow? _logWindow;

    public LoginWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        Loaded += (_, _) =>
        {
            // Pre-fill the last successful login and go straight to Connect.
            if (_vm.SavedLogin() is { Username.Length: > 0 } saved)
            {
                _vm.Username = saved.Username;
                PasswordInput.Password = saved.Password;
                _savedPassword = saved.Password;
                // Record the server the saved password belongs to. TextChanged clears the password
                // once the server differs, ignoring case.
                _savedFor = _vm.Server;
                ConnectButton.Focus();
            }
            else if (_vm.Server.Length > 0)
            {
                UserInput.Focus();
            }
            else
            {
                ServerInput.Focus();
            }
        };

        // Switching to another SolarWinds server: discard the saved password so we
        // never try to use one server's credentials against another.
        ServerInput.TextChanged += (_, _) =>
        {
            // After the password is cleared, _savedPassword is null, so typing the old server back
            // does not restore it.
            if (_savedPassword != null && !string.Equals(_vm.Server, _savedFor, StringComparison.OrdinalIgnoreCase))
            {
                PasswordInput.Password = "";
                _savedPassword = null;
            }
        };
    }

    private readonly LoginViewModel _vm = new();

    public Session? Session => _vm.Session;

    /// <summary>True if the user chose the demo instead of connecting.</summary>
    public bool DemoRequested { get; private set; }

    private void Demo_Click(object sender, RoutedEventArgs e)
    {
        PasswordInput.Password = "";
        DemoRequested = true;
        // A false DialogResult also closes the dialog. DemoRequested tells a demo request apart
        // from a cancel.
        DialogResult = false;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        string password = PasswordInput.Password;   // needs .Password, not bound
        // True only when the box still holds the unchanged keyring password, not one the user
        // typed.
        var outcome = await _vm.ConnectAsync(password,
            _savedPassword != null && password == _savedPassword);

        // Any other outcome keeps the window open and leaves the password in place for a retry.
        switch (outcome)
        {
            // Wrong credentials reached the server – forget the pre-filled password
            // and let the user retype.
            case LoginOutcome.SentAndFailed:
                PasswordInput.Password = "";
                _savedPassword = null;
                PasswordInput.Focus();
                break;
            case LoginOutcome.Success:
                // Clear the box before closing, so the password doesn't linger in the control.
                PasswordInput.Password = "";
                DialogResult = true;
                break;
        }
    }

    private void TrustCertificate_Click(object sender, RoutedEventArgs e)
    {
        _vm.TrustPendingCertificate();
        // This retries right away with the certificate trusted. Connect_Click is async void, so
        // this returns before the attempt finishes.
        Connect_Click(sender, e);
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        _vm.ForgetLogin();
        // Clear the box only if it holds the keyring password. A password the user typed stays.
        if (_savedPassword != null)
            PasswordInput.Password = "";
        _savedPassword = null;
    }

    private void RejectCertificate_Click(object sender, RoutedEventArgs e) =>
        _vm.RejectPendingCertificate();

    private void ViewLog_Click(object sender, RoutedEventArgs e)
    {
        // A closed log window is no longer loaded, so a new one is created instead.
        if (_logWindow is { IsLoaded: true })
        {
            _logWindow.Activate();
            return;
        }

        _logWindow = new LogWindow { Owner = this };
        _logWindow.Show();
    }
}
