// Stands in for WPF-UI's ControlsDictionary: the plain styles of the stand-in controls.
using System.Windows;

namespace Wpf.Ui.Markup;

/// <summary>Used in App.xaml as &lt;ui:ControlsDictionary/&gt;.</summary>
public partial class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() => InitializeComponent();
}
