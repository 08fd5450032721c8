/*
 * Binds a window to the one shared log view model instance.
 */
using Ixvitor.App.ViewModels;
using Wpf.Ui.Controls;

namespace Ixvitor.App.Views;

public partial class LogWindow : FluentWindow
{
    public LogWindow()
    {
        InitializeComponent();
        DataContext = LogViewModel.Shared;
    }
}
