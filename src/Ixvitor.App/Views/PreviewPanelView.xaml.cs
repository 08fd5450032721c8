using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ixvitor.App.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ixvitor.App.Services;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Layout;

namespace Ixvitor.App.Views;

public partial class PreviewPanelView : UserControl
{
	/// <summary>
	/// The corner that opens the search on hover is HotZone wide and 72 high.
	/// </summary>
	private const double HotZone = 120;

	public PreviewPanelView()
	{
		InitializeComponent();

		// Ctrl+F: work on a layout opens with the cursor already in the search
		// box, so typing picks a device without reaching for the mouse.
		InputBindings.Add(new KeyBinding(new OpenSearchCommand(this), Key.F, ModifierKeys.Control));

		// Keep the filter box off the option bar at the top and the
		// notification panel at the bottom, and let the tallest sections list
		// scroll instead of pushing the box off the bottom of the map.
		CanvasArea.SizeChanged += (_, _) =>
		{
			// Above 560 high, 170 is kept clear for the notification panel, otherwise 12. At 800
			// the box gets 578, at 500 it gets 436, and it never gets less than 280.
			FilterBox.MaxHeight = Math.Max(280, CanvasArea.ActualHeight - 52 - (CanvasArea.ActualHeight > 560 ? 170 : 12));
			// At 600 high the events list gets 536; it never gets less than 240.
			EventsBox.MaxHeight = Math.Max(240, CanvasArea.ActualHeight - 64);
		};

		// The loop banner sits in the layout, so the canvas below it moves.
		LoopBanner.IsVisibleChanged += (_, _) => ApplyBannerInset();
		LoopBanner.SizeChanged += (_, _) => ApplyBannerInset();
	}

	private async void Filter_Click(object sender, RoutedEventArgs e)
	{
		if (Workspace is not { } ws) return;
		// A second click hides the box.
		if (FilterBox.Visibility == Visibility.Visible)
		{
			FilterBox.Visibility = Visibility.Collapsed;
			return;
		}
		FilterBox.Visibility = Visibility.Visible;
		// Filter data is loaded only once the box is shown.
		await ws.Filter.EnsureLoadedAsync();
	}

	private void FilterPanel_CloseRequested(object sender, EventArgs e)
		=> FilterBox.Visibility = Visibility.Collapsed;

	private void Events_Click(object sender, RoutedEventArgs e)
		=> EventsBox.Visibility = EventsBox.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

	private void EventsClose_Click(object sender, RoutedEventArgs e)
		=> EventsBox.Visibility = Visibility.Collapsed;

	private void EventList_Click(object sender, MouseButtonEventArgs e)
	{
		// The row is found from the clicked element's DataContext, so a click anywhere on it
		// works.
		if (e.OriginalSource is FrameworkElement { DataContext: EventRow ev })
			Workspace?.ShowEvent(ev);
	}

	private void EventList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (EventList.SelectedItem is EventRow ev) Workspace?.ShowEvent(ev);
	}

	private LayoutWorkspace? Workspace => DataContext as LayoutWorkspace;

	private bool IsOpen => SearchBox.Visibility == Visibility.Visible;

	private void CanvasArea_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
	{
		// No hover-open while the search is already open, while dragging with the left button, or
		// over the filter box.
		if (IsOpen || e.LeftButton == System.Windows.Input.MouseButtonState.Pressed || FilterBox.IsMouseOver) return;
		var p = e.GetPosition(CanvasArea);
		// Opened without focus so a passing mouse never takes the keyboard away from the map.
		if (p.X < HotZone && p.Y < 72) OpenSearch(focus: false);
	}

	private void CanvasArea_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => CloseIfIdle();
	private void SearchBox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => CloseIfIdle();

	private void SearchInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		=> CloseIfIdle();

	// The box grows in from the corner; when asked, the cursor goes into it
	// once the dispatcher has finished showing it.
	public void OpenSearch(bool focus)
	{
		if (!IsOpen)
		{
			SearchBox.Visibility = Visibility.Visible;
			SearchHint.Visibility = Visibility.Collapsed;
			var grow = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(140))
			{
				EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut }
			};
			SearchScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
			SearchScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
			SearchBox.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
		}
		// Focus waits for the dispatcher so the box is visible and can take it.
		if (focus && !SearchInput.IsKeyboardFocusWithin)
			Dispatcher.BeginInvoke(new Func<bool>(() => SearchInput.Focus()), DispatcherPriority.Input);
	}

	private void CloseIfIdle()
	{
		// Stays open while the mouse is over it, or while it has the keyboard
		// and something has been typed into it.
		if (!IsOpen || SearchBox.IsMouseOver ||
		    (SearchBox.IsKeyboardFocusWithin && Workspace?.SearchText.Length > 0)) return;
		Close();
	}

	private void Close()
	{
		SearchBox.Visibility = Visibility.Collapsed;
		SearchHint.Visibility = Visibility.Visible;
		// The text is cleared, so the next open starts empty.
		if (Workspace is { } ws) ws.SearchText = "";
		// Focus goes back to the map only when the search had it, so keyboard gestures reach the
		// canvas again.
		if (SearchBox.IsKeyboardFocusWithin) Canvas.Focus();
	}

	// Pick a match, move the map to it, and put everything back the way it was.
	private void Pick(CanvasNode? node)
	{
		Workspace?.Pick(node);
		Close();
	}

	// Enter takes the highlighted match straight away; arrows let the keyboard
	// choose another. Escape closes without moving the map.
	private void SearchInput_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			// With no highlighted row, null is passed on and the search still closes.
			case Key.Enter:
				// By the highlighted row rather than the first, so arrowing down
				// and pressing Enter goes where the highlight is.
				Pick(SearchResults.SelectedItem as CanvasNode);
				e.Handled = true;
				break;
			case Key.Down when SearchResults.Items.Count > 0:
				// Stops at the last row. From no selection (-1), Down picks the first.
				SearchResults.SelectedIndex = Math.Min(SearchResults.SelectedIndex + 1, SearchResults.Items.Count - 1);
				SearchResults.ScrollIntoView(SearchResults.SelectedItem);
				e.Handled = true;
				break;
			case Key.Up when SearchResults.Items.Count > 0:
				// Never goes above the first row; with no selection, Up also picks the first.
				SearchResults.SelectedIndex = Math.Max(SearchResults.SelectedIndex - 1, 0);
				SearchResults.ScrollIntoView(SearchResults.SelectedItem);
				e.Handled = true;
				break;
			case Key.Escape:
				Close();
				e.Handled = true;
				break;
		}
	}

	// The highlighted row is keyboard focus, so Enter here can land on it directly.
	private void SearchResults_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter) { Pick(SearchResults.SelectedItem as CanvasNode); e.Handled = true; }
		else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
	}

	private void SearchResults_Click(object sender, MouseButtonEventArgs e)
	{
		if (e.OriginalSource is FrameworkElement { DataContext: CanvasNode node })
		{
			Pick(node);
			e.Handled = true;
		}
	}

	private static MenuItem Item(string header, string? gesture, bool enabled,
		Action click, string? tip = null)
	{
		// A null gesture becomes "" so no shortcut text shows.
		var item = new MenuItem
		{
			Header = header,
			InputGestureText = gesture ?? "",
			IsEnabled = enabled,
			ToolTip = tip
		};
		item.Click += (_, _) => click();
		return item;
	}

	private static void Open(ContextMenu menu, FrameworkElement target)
	{
		menu.PlacementTarget = target;
		menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
		menu.IsOpen = true;
	}

	// One menu for everything that reshapes the map, with what is selected and
	// what there is to work with left unmistakable rather than greyed together.
	private void Arrange_Click(object sender, RoutedEventArgs e)
	{
		if (Workspace is not { } ws) return;
		var picked = ws.SelectionCount;
		var menu = new ContextMenu();

		// Tidying needs at least two devices on the map. With more than one selected, only the
		// selection is tidied.
		menu.Items.Add(Item(picked > 1 ? $"Tidy up the {picked} selected devices" : "Tidy up the whole map",
			null, ws.Nodes.Count > 1, ws.TidyUp,
			"Lays devices out by tier with nothing overlapping, where they already are. Ctrl+Z puts it back."));

		// The other styles are offered only for the whole map.
		if (picked < 2)
		{
			var tidyUpAs = new MenuItem { Header = "Tidy up as…", IsEnabled = ws.Nodes.Count > 1 };
			tidyUpAs.Items.Add(Item("Rows", null, true, () => ws.TidyUpAs(LayoutStyle.Layered), "Tier rows; best with redundant uplinks and meshes"));
			tidyUpAs.Items.Add(Item("A tree", null, true, () => ws.TidyUpAs(LayoutStyle.Tree), "Each device centred over what hangs off it; best for chains of switches"));
			tidyUpAs.Items.Add(Item("A wheel", null, true, () => ws.TidyUpAs(LayoutStyle.Radial), "Core in the middle, a ring per row; best for one very wide campus"));
			menu.Items.Add(tidyUpAs);
		}

		menu.Items.Add(new Separator());
		menu.Items.Add(Item("Line up in a row", null, picked >= 2, ws.AlignRow,
			"Same height, left to right, names never touching"));
		menu.Items.Add(Item("Line up in a column", null, picked >= 2, ws.AlignColumn,
			"Same position across, top to bottom"));
		// Spacing evenly needs three, since two devices have only one gap.
		menu.Items.Add(Item("Space out evenly, left to right", null, picked >= 3, ws.DistributeHorizontally));
		menu.Items.Add(Item("Space out evenly, top to bottom", null, picked >= 3, ws.DistributeVertically));

		// Alignment only does anything to a selection, and leaving it live
		// doing nothing is how a tidy-up menu reads as broken.
		if (picked < 2)
		{
			menu.Items.Add(new MenuItem
			{
				Header = "Select devices (Ctrl+click or Shift+drag) to line them up",
				IsEnabled = false
			});
		}

		menu.Items.Add(new Separator());
		// Counted when the menu opens; the menu is rebuilt on each click, so the number is current
		// then.
		var links = ws.DevicesOnLinks().Count;
		menu.Items.Add(Item(links > 0 ? $"Fix overlaps and {links} device(s) on links" : "Fix overlaps",
			null, ws.CollisionCount > 0 || links > 0, ws.FixOverlaps,
			"Pushes overlapping devices apart, and moves devices off links they aren't part of (they'd look connected)."));

		Open(menu, (FrameworkElement)sender);
	}

	private void Sites_Click(object sender, RoutedEventArgs e)
	{
		if (Workspace is not { } ws) return;
		var menu = new ContextMenu();

		// The choice is saved only after the boxes have been shown.
		async void Apply(string? property)
		{
			await ws.ShowSiteBoxesAsync(property);
			// Remembered so the map comes back the way it was left.
			var settings = LocalSettings.Load();
			settings.SiteBoxProperty = property;
			settings.Save();
		}

		// Checkable items tick themselves on click, but the menu is rebuilt from SiteProperty on
		// every open, so the ticks show the real state.
		var off = new MenuItem { Header = "No site boxes", IsCheckable = true, IsChecked = ws.SiteProperty == null };
		off.Click += (_, _) => Apply(null);
		menu.Items.Add(off);

		if (ws.SitePropertyNames.Count == 0)
		{
			// Say why there's nothing to choose.
			menu.Items.Add(new MenuItem
			{
				Header = "This server has no node custom properties to group by",
				IsEnabled = false
			});
		}
		else
		{
			menu.Items.Add(new Separator());
			foreach (var name in ws.SitePropertyNames)
			{
				var item = new MenuItem
				{
					Header = "Box devices by " + name,
					IsCheckable = true,
					IsChecked = string.Equals(ws.SiteProperty, name, StringComparison.OrdinalIgnoreCase)
				};
				item.Click += (_, _) => Apply(name);
				menu.Items.Add(item);
			}
		}

		Open(menu, (FrameworkElement)sender);
	}

	// Things worth taking away from the hour spent arranging a map. One button
	// with a short menu: these are rare enough that their own buttons would
	// only be noise the rest of the time.
	private void Export_Click(object sender, RoutedEventArgs e)
	{
		if (Workspace is not { } ws) return;
		var menu = new ContextMenu();
		// While exports are blocked every export item is disabled, even when the map has devices.
		var any = ws.Nodes.Count > 0 && FreeUse.ExportsAllowed;

		// Say why rather than leaving a dead menu to guess at.
		if (!FreeUse.ExportsAllowed)
		{
			menu.Items.Add(new MenuItem { Header = FreeUse.ExportNote, IsEnabled = false });
			menu.Items.Add(new Separator());
		}

		menu.Items.Add(Item("Save picture (PNG)…", null, any, SavePicture,
			"A sharp picture of the whole map, for reports and documentation"));
		menu.Items.Add(Item("Copy picture", null, any, CopyPicture,
			"Paste it into an email, a ticket or a document"));

		menu.Items.Add(new Separator());
		menu.Items.Add(Item("Save device list (CSV)…", null, any, SaveCsv,
			"Name, address, tier, status and position for every device, for Excel"));


		Open(menu, (FrameworkElement)sender);
	}

	// A title for the picture, so documentation that outlives this window says
	// what it is without the surrounding page to rely on.
	private string Caption()
	{
		// With no window, or a window with no title, the caption says "Map".
		var layout = Window.GetWindow(this)?.Title?.Replace("Ixvitor — ", "") ?? "Map";
		return $"{layout}  ·  {Workspace?.Nodes.Count} devices  ·  " +
		       $"{DateTime.Now:yyyy-MM-dd HH:mm}  ·  Ixvitor";
	}

	private static bool MayExport()
	{
		// Checked again when the action runs, not only when the menu was built.
		if (FreeUse.ExportsAllowed) return true;
		Core.Logging.AppLog.Instance.Warning("Export", "Not exported: " + FreeUse.ExportsBlockedBy);
		return false;
	}

	private void SavePicture()
	{
		if (!MayExport()) return;
		var dialog = new Microsoft.Win32.SaveFileDialog
		{
			Filter = "PNG picture (*.png)|*.png",
			FileName = $"Map {DateTime.Now:yyyy-MM-dd}.png"
		};
		if (dialog.ShowDialog() != true) return;
		// A null snapshot ends quietly, after the file was chosen and before anything is created.
		if (Canvas.Snapshot(Caption(), 2) is not { } image) return;
		try
		{
			using var stream = File.Create(dialog.FileName);
			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
			encoder.Save(stream);
			Core.Logging.AppLog.Instance.Success("Export",
				$"Saved a {image.PixelWidth}×{image.PixelHeight} picture of the map to {dialog.FileName}.");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Core.Logging.AppLog.Instance.Error("Export", "Couldn't save the picture: " + ex.Message);
		}
	}

	// Pasting it is a fair shortcut for the save-then-attach round trip most of
	// the people asking for this actually want.
	private void CopyPicture()
	{
		if (!MayExport()) return;
		if (Canvas.Snapshot(Caption(), 2) is not { } image) return;
		try
		{
			System.Windows.Clipboard.SetImage(image);
			Core.Logging.AppLog.Instance.Info("Export", "Copied a picture of the map.");
		}
		catch (System.Runtime.InteropServices.COMException)
		{
			Core.Logging.AppLog.Instance.Warning("Export", "The clipboard is busy; try again.");
		}
	}

	private void SaveCsv()
	{
		if (!MayExport()) return;
		if (Workspace is not { } ws) return;
		var dialog = new Microsoft.Win32.SaveFileDialog
		{
			Filter = "CSV for Excel (*.csv)|*.csv",
			FileName = $"Devices {DateTime.Now:yyyy-MM-dd}.csv"
		};
		if (dialog.ShowDialog() != true) return;

		var lines = new List<string>
			{ "Name,IP address,Tier,Status,X,Y" };
		// UTF-8 with a byte-order mark, because that is how Excel decides the
		// encoding, and a device with an accent in its name would otherwise come
		// out garbled on any machine set to the usual Western European default.
		lines.AddRange(ws.Nodes.OrderBy(n => n.Tier).ThenBy(n => n.Label, StringComparer.OrdinalIgnoreCase)
			.Select(n => Core.Csv.Row(n.Label, n.Ip, n.Tier.ToString(), n.StatusText, n.X, n.Y)));
		try
		{
			File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
			Core.Logging.AppLog.Instance.Success("Export", $"Saved {ws.Nodes.Count} devices to {dialog.FileName}.");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Core.Logging.AppLog.Instance.Error("Export", "Couldn't save the device list: " + ex.Message);
		}
	}

	// What the map does with the mouse and keyboard, written down.
	private async void Shortcuts_Click(object sender, RoutedEventArgs e)
	{
		// A read-only view of someone else's map has no business claiming those
		// gestures can move anything.
		var canAddRemove = Workspace?.AllowAddRemove == true;
		var rows = new List<(string, string)>
		{
			("Drag a device", "Move it (snaps to the grid when you let go)"),
			("Ctrl+click", "Add a device to the selection, or take it out"),
			("Shift+drag on empty space", "Select everything in the box"),
			("Drag a selected device", "Move the whole selection together"),
			("Ctrl+A  /  Esc", "Select all  /  clear the selection"),
			("Arrow keys  /  Shift+arrows", "Nudge the selection one grid step  /  four steps"),
			("Ctrl+Z  /  Ctrl+Y", "Undo  /  redo"),
			("Ctrl+F  or top-left corner", "Find a device by name or IP"),
			("Scroll wheel", "Zoom in and out where the mouse is"),
			("Drag empty space", "Pan"),
			("Double-click empty space", "Fit the whole map"),
			("Mini-map (bottom right)", "Click or drag to jump around a big map")
		};
		if (canAddRemove)
		{
			rows.Insert(0, ("Click a device", "Status, hardware health and dependencies"));
			rows.Add(("Delete", "Remove the selected devices from the map"));
			rows.Add(("Search a device not on the map", "Add it where it belongs"));
		}
		else rows.Insert(0, ("Right-click a device", "Change its tier"));

		var content = new Grid { Width = 520 };
		content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// Key and note share one grid row per pair.
		for (var i = 0; i < rows.Count; i++)
		{
			content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var key = new TextBlock
			{
				Text = rows[i].Item1,
				FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0, 3, 18, 3)
			};
			var note = new TextBlock
			{
				Text = rows[i].Item2,
				TextWrapping = TextWrapping.Wrap,
				Opacity = 0.85,
				Margin = new Thickness(0, 3, 0, 3)
			};
			Grid.SetRow(key, i);
			Grid.SetRow(note, i);
			Grid.SetColumn(note, 1);
			content.Children.Add(key);
			content.Children.Add(note);
		}

		var dialog = new Wpf.Ui.Controls.MessageBox
		{
			Title = "Shortcuts",
			Content = content,
			CloseButtonText = "Close",
			Width = 600,
			MaxWidth = 600,
			SizeToContent = SizeToContent.Height
		};
		await dialog.ShowDialogAsync();
	}

	// A banner opening or closing changes how much of the canvas is left for
	// the map, and that is a layout change rather than a pan.
	private void ApplyBannerInset()
	{
		// The 12 leaves a gap under the banner: a 40-high banner with an 8 top margin insets the
		// map by 60.
		Canvas.TopInset = LoopBanner.IsVisible
			? LoopBanner.ActualHeight + LoopBanner.Margin.Top + 12
			: 0;
	}

	// Opens the search only while the map is on screen.
	private sealed class OpenSearchCommand(PreviewPanelView view) : ICommand
	{
		/// <summary>
		/// Nothing raises this; the visibility check is made when the key is pressed.
		/// </summary>
		public event EventHandler? CanExecuteChanged { add { } remove { } }
		public bool CanExecute(object? parameter) => view.IsVisible;
		public void Execute(object? parameter) => view.OpenSearch(focus: true);
	}
}
