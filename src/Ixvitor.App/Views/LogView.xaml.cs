using System.Windows;
using System.Windows.Controls;
using Ixvitor.App.ViewModels;

namespace Ixvitor.App.Views;

public partial class LogView : UserControl
{
    private LogViewModel? _vm;

    public LogView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            // Detach from the previous ViewModel first, so a replaced one no longer scrolls this
            // view or holds it through the handler.
            if (_vm is not null)
                _vm.EntryAppended -= ScrollToEnd;
            _vm = e.NewValue as LogViewModel;
            if (_vm is not null)
                _vm.EntryAppended += ScrollToEnd;
        };

        // (Re)subscribe when shown, so the log keeps scrolling even if the view
        // was given its ViewModel after the control was already on screen.
        Loaded += (_, _) =>
        {
            if (_vm is not null)
            {
                // Remove before adding so that repeated Loaded events never leave a double
                // subscription.
                _vm.EntryAppended -= ScrollToEnd;
                _vm.EntryAppended += ScrollToEnd;
            }
            ScrollToEnd();
        };
        Unloaded += (_, _) =>
        {
            if (_vm is not null)
                _vm.EntryAppended -= ScrollToEnd;
        };
    }

    private void ScrollToEnd()
    {
        // Items[^1] would throw on an empty list.
        if (LogList.Items.Count > 0)
            LogList.ScrollIntoView(LogList.Items[^1]);
    }
}
