/*
 * Walks a user through importing a network drawing: a file is read into pages, one page's shapes
 * are matched against the monitored inventory, the matches become placements on a layout
 * workspace, and the placed devices go to a write panel. Progress moves through the VisioStep
 * values. OpenFile resets to File, MatchPage sets Match, Preview sets Preview, and entering Write
 * starts loading maps. The inventory fetched by MatchPage is shared by Preview and by the writer's
 * data callback, so both do nothing until a page has been matched.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Ixvitor.App.Services;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;
using Ixvitor.Core.Visio;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// Member order matters: GoTo compares steps with &lt;=, so only the current or an earlier step can
/// be reached that way.
/// </summary>
public enum VisioStep { File, Match, Preview, Write }

/// <summary>Import an existing Visio layout so the map starts from the customer's drawing.</summary>
public sealed partial class VisioViewModel : ObservableObject
{
    private const string Source = "Visio";

    private readonly AppState _state;
    private NetworkInventory? _inventory;
    /// <summary>
    /// MatchPage and Preview find a page by its position in PageNames, so this list and PageNames
    /// must keep the same order; OpenFile fills both together.
    /// </summary>
    private IReadOnlyList<VisioPage> _pages = Array.Empty<VisioPage>();

    public VisioViewModel(AppState state)
    {
        _state = state;
        // The writer calls this when it needs data. It returns null before MatchPage has loaded an
        // inventory. Otherwise it returns a copy holding only the nodes now on the workspace,
        // keeping every link, with tiers classified again for that subset.
        Writer = new WritePanelViewModel(state, Workspace, () =>
        {
            if (_inventory == null) return null;
            // Only the devices on the drawing get written back.
            var placed = Workspace.Nodes.Select(n => n.NodeId).ToHashSet();
            var inventory = new NetworkInventory(
                _inventory.Nodes.Where(n => placed.Contains(n.NodeId)), _inventory.Links);
            return (inventory, TierClassifier.Classify(inventory, _state.Rules));
        });
        Workspace.TierChangeRequested += (_, _) => { };
    }

    public WritePanelViewModel Writer { get; }

    /// <summary>Same workspace as the Build page, with tier changes disabled.</summary>
    public LayoutWorkspace Workspace { get; } = new() { AllowTierChange = false };
    public ObservableCollection<string> PageNames { get; } = new();
    public ObservableCollection<MatchRow> Rows { get; } = new();

    [ObservableProperty] private VisioStep _step;
    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private string? _selectedPage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _matchSummary = "";
    [ObservableProperty] private string? _scaleNote;
    [ObservableProperty] private string? _drawingLinksNote;

    [RelayCommand]
    private void Browse()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "All supported drawings|*.vsdx;*.vsdm;*.drawio;*.dio;*.xml;*.graphml"
                   + "|Visio (*.vsdx)|*.vsdx;*.vsdm"
                   + "|draw.io / diagrams.net (*.drawio, *.xml)|*.drawio;*.dio;*.xml"
                   + "|yEd / GraphML (*.graphml)|*.graphml"
                   + "|All files (*.*)|*.*",
            Title = "Open a network drawing"
        };
        // ShowDialog returns a nullable bool, and only an explicit true opens the file; cancelling
        // leaves the current drawing loaded.
        if (dlg.ShowDialog() == true) OpenFile(dlg.FileName);
    }

    public void OpenFile(string path)
    {
        Error = null;
        try
        {
            // Reading comes before any reset, so if it throws, the previous drawing's pages, rows
            // and step stay as they were.
            _pages = DrawingReader.Read(path);
            // A new drawing starts over: the last one's matches and step don't apply to it.
            Rows.Clear();
            Step = VisioStep.File;
            FileName = Path.GetFileName(path);
            PageNames.Clear();
            // Each label adds the shape count to the page name, and the selection is mapped back
            // to a page by IndexOf on this exact text.
            foreach (var p in _pages) PageNames.Add($"{p.Name}  ({p.Shapes.Count} shapes)");
            SelectedPage = PageNames.FirstOrDefault();
            AppLog.Instance.Info(Source, $"Opened {FileName}: {_pages.Count} page(s).");
            // With no pages, SelectedPage stays null, so MatchPage finds index -1 and returns
            // without doing anything.
            if (_pages.Count == 0) Error = "The drawing has no pages with shapes.";
        }
        catch (Exception ex) when (ex is VisioFormatException or IOException or XmlException or UnauthorizedAccessException)
        {
            Error = ex.Message;
            AppLog.Instance.Error(Source, ex.Message);
        }
    }

    [RelayCommand]
    private async Task MatchPage()
    {
        var index = PageNames.IndexOf(SelectedPage ?? "");
        if (index < 0) return;
        IsBusy = true;
        Error = null;
        try
        {
            _inventory = await _state.InventoryAsync();
            var matches = VisioImport.Match(_pages[index], _inventory);

            // The leading null gives each row a choice that means no device, which counts as
            // skipped.
            var nodes = new List<NetworkNode?> { null };
            nodes.AddRange(_inventory.Nodes);
            Rows.Clear();
            // Matched rows come first because false sorts before true, then higher confidence
            // first. For example, A (device, 0.6), B (no device, 0.9) and C (device, 0.8) are
            // listed C, A, B.
            foreach (var m in matches.OrderBy(m => m.Node == null).ThenByDescending(m => m.Confidence))
                Rows.Add(new MatchRow(m, nodes));
            UpdateSummary();
            AppLog.Instance.Info(Source, $"Page \"{_pages[index].Name}\": {MatchSummary}.");
            Step = VisioStep.Match;
        }
        catch (Exception ex) when (ex is SwisConnectionException or SwisRequestException)
        {
            Error = ex.Message;
        }
        finally
        {
            // Clears the busy flag even when an exception of another type escapes.
            IsBusy = false;
        }
    }

    public void UpdateSummary()
    {
        var matched = Rows.Count(r => r.IsMatched);
        // For example, 7 rows with 5 matched gives "5 of 7 shapes matched to devices, 2 skipped".
        MatchSummary = $"{matched} of {Rows.Count} shapes matched to devices, {Rows.Count - matched} skipped";
    }

    [RelayCommand]
    private void Preview()
    {
        if (_inventory == null) return;
        UpdateSummary();

        // The first device, in row order, that two or more rows point at blocks the preview until
        // the extra rows are skipped.
        var dup = Rows.Where(r => r.Node != null).GroupBy(r => r.Node!.NodeId)
            .FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
        {
            Error = $"{dup.First().Node!.Caption} is matched to {dup.Count()} shapes. "
                  + "Each device can appear once; skip the extras.";
            return;
        }
        Error = null;

        var matches = Rows.Select(r => r.ToMatch()).ToList();
        var tiers = TierClassifier.Classify(_inventory, _state.Rules);

        // A drawing without positions is a bare template: stacking every device at one point
        // would hide the whole network, so arrange by tier.
        IReadOnlyList<Placement> placements;
        var page = PageNames.IndexOf(SelectedPage ?? "");
        // With no page selected (index -1), the drawing-coordinates branch is used.
        if (page >= 0 && !_pages[page].HasPositions)
        {
            var matched = matches.Where(m => m.Node != null).Select(m => m.Node!.NodeId).ToHashSet();
            var devices = new NetworkInventory(
                _inventory.Nodes.Where(n => matched.Contains(n.NodeId)), _inventory.Links);
            placements = LayoutEngine.Arrange(devices, tiers);
            ScaleNote = "The drawing had no positions, so Ixvitor arranged the devices by tier.";
        }
        else
        {
            var (placed, factor) = VisioImport.ToPlacements(matches, new LayoutOptions());
            placements = placed;
            // A factor of 1.5 shows "scaled up 1.5×". Anything at or below 1.01 is reported as
            // unchanged spacing.
            ScaleNote = factor > 1.01
                ? $"Spacing scaled up {factor:0.0}× from the drawing so no names overlap."
                : "Drawing spacing kept as-is.";
        }
        Workspace.Load(_inventory, placements, tiers);

        // Topology alone misses SolarWinds-only links. Pull those from each device's own config,
        // like the Build page does.
        var inventory = _inventory;
        // The lambda captures the local copy, so a later MatchPage that replaces _inventory
        // doesn't change what this loader reads.
        Workspace.Filter.Loader = (scope, configs) =>
            NetworkFactsLoader.LoadAsync(_state.Session.Client, inventory, scope, configs);
        // The reload is not awaited and runs only if the filter had already loaded; otherwise
        // loading waits until the filter asks for it.
        if (Workspace.Filter.IsLoaded) Workspace.Filter.ReloadAsync();

        // Connections SolarWinds doesn't know about. They're drawn where the drawing has them, as
        // lines to and from those two devices, and kept separate from the links SolarWinds
        // monitors so the two can't be mistaken for each other.
        if (page >= 0)
        {
            var nodeOfShape = matches.Where(m => m.Node != null)
                .ToDictionary(m => m.Shape.Id, m => m.Node!.NodeId);
            // Each link is keyed by its ordered pair, so A–B and B–A compare equal. For example, a
            // link from 7 to 3 is stored as (3, 7).
            var known = _inventory.Links.Select(l => (Math.Min(l.A, l.B), Math.Max(l.A, l.B))).ToHashSet();
            // A connection is kept only when both ends are matched shapes, the ends are different
            // devices and the pair is not already a known link. Distinct drops repeated pairs.
            var extras = _pages[page].Connections
                .Where(c => nodeOfShape.ContainsKey(c.FromShapeId) && nodeOfShape.ContainsKey(c.ToShapeId))
                .Select(c => (From: nodeOfShape[c.FromShapeId], To: nodeOfShape[c.ToShapeId]))
                .Where(c => c.From != c.To
                         && !known.Contains((Math.Min(c.From, c.To), Math.Max(c.From, c.To))))
                .Distinct()
                .ToList();
            Workspace.DrawingOnlyLinks.AddRange(extras);
            DrawingLinksNote = extras.Count == 0 ? null :
                $"{extras.Count} connection(s) in the drawing aren't in SolarWinds' topology (dashed purple). "
              + "SolarWinds draws links from its own topology, so check CDP/LLDP or topology polling on those devices.";
            // Workspace.Load ran before these links were added, so the workspace is redrawn to
            // show them.
            Workspace.Redraw();
        }

        AppLog.Instance.Info(Source, $"Placed {placements.Count} devices. {ScaleNote} {DrawingLinksNote}");
        Step = VisioStep.Preview;
    }

    partial void OnStepChanged(VisioStep value)
    {
        // The plan refresh is chained after map loading and runs on the UI synchronization
        // context. The continuation has no condition, so it runs even if loading the maps faulted.
        if (value == VisioStep.Write)
            Writer.LoadMapsAsync().ContinueWith(_ => Writer.RefreshPlanAsync(),
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    [RelayCommand]
    private void GoToWrite() => Step = VisioStep.Write;

    [RelayCommand]
    private void GoTo(VisioStep step)
    {
        // Steps can only be revisited this way. At Preview, GoTo(Match) works but GoTo(Write) is
        // ignored, because moving forward needs MatchPage, Preview or GoToWrite.
        if (step <= Step) Step = step;
    }
}
