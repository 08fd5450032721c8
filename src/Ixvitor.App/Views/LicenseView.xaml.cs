/*
 * Code-behind for the license page. It copies the request code, passes license text from a file or
 * the clipboard to the view model's ImportAsync, and removes an installed license after
 * confirmation. Problems it expects are shown through the view model's Error property rather than
 * thrown.
 */
namespace Ixvitor.App.Views;

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Ixvitor.App.ViewModels;
using Wpf.Ui.Controls;

public partial class LicenseView : System.Windows.Controls.UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A cast of DataContext, so every handler needs a LicenseViewModel there.
    /// </summary>
    private Ixvitor.App.ViewModels.LicenseViewModel Vm
        => (Ixvitor.App.ViewModels.LicenseViewModel)this.DataContext;

    private void CopyRequest_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copies only when a request code exists; the notice is set either way.
        string? code = Vm.RequestCode;
        if (code != null)
        {
            System.Windows.Clipboard.SetText(code);
        }

        Vm.Notice = "Request code copied. Email it to admin@mapvendor.example with your order, or paste it on the Activate page if you bought online.";
    }

    private async void Open_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var picker = new OpenFileDialog
        {
            Filter = "Ixvitor license (*.ixvitor-license)|*.ixvitor-license|All files (*.*)|*.*",
        };
        if (picker.ShowDialog() != true)
        {
            return;
        }

        // Only read and access failures become a message. Anything else thrown here, including
        // from ImportAsync, leaves this async void handler and reaches the application's
        // dispatcher error handler.
        try
        {
            string text = await File.ReadAllTextAsync(picker.FileName).ConfigureAwait(true);
            await Vm.ImportAsync(text).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Vm.Error = "Couldn't read the file (" + ex.Message + ").";
        }
    }

    private async void Paste_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checking first gives a clear message instead of importing missing text.
        if (!System.Windows.Clipboard.ContainsText())
        {
            Vm.Error = "The clipboard has no text. Copy the whole license file first.";
            return;
        }

        await Vm.ImportAsync(System.Windows.Clipboard.GetText()).ConfigureAwait(true);
    }

    private async void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button sits in the license list's item template, so its DataContext is the
        // InstalledLicense; anything else is ignored.
        object? data = (sender as FrameworkElement)?.DataContext;
        if (data is not Ixvitor.App.ViewModels.InstalledLicense item)
        {
            return;
        }

        // Removing a license can make Ixvitor read-only on this server, so confirm before doing it.
        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = "Remove this license?",
            Content = $"Remove {item.License.LicenseId} ({item.License.Customer}) from this PC?" +
                (item.CoversThisServer
                    ? " It covers this server, so Ixvitor becomes read-only here until it's imported again."
                    : "") +
                " Keep the license file so you can import it again.",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Cancel",
        };
        // RemoveCommand runs only when Remove is chosen. The prompt adds the read-only warning
        // only when CoversThisServer is true.
        if (await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
        {
            await Vm.RemoveCommand.ExecuteAsync(item).ConfigureAwait(true);
        }
    }
}
