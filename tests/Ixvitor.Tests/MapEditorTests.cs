/*
 * Exercises MapEditorViewModel over a session backed by DemoSwis. Each test opens a map by display
 * name through Open, which loads it, checks that it loaded and records the editor so Dispose can
 * stop its live status. Tests change the workspace by adding, removing, moving, filtering or
 * ignoring devices, and usually save. They then confirm the result by opening the same map again:
 * the fresh editor reads through the same session, so it sees what was stored. Backups go to a
 * temporary folder for each instance, and the constructor points LocalSettings.Folder at a fresh
 * folder.
 */
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Health;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Swis;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>
/// The map editor over the demo network, as MainViewModel's openMap makes it. The window's Save runs
/// CompatibilityGate (a WPF dialog) around SaveAsync, so these test from the outside-change check and SaveAsync.
/// </summary>
// Loading reads LocalSettings (the saved site-box property), which is process-wide.
[Collection("LocalSettings")]
public class MapEditorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own backup folder, and the
    /// BackupPath assertions can check that a save wrote under it.
    /// </summary>
    private readonly string _backups = Directory.CreateTempSubdirectory("ixvitor-backups").FullName;
    private readonly AppState _state;
    /// <summary>
    /// Holds every editor Open creates, including the ones opened only to read a save back, so
    /// Dispose reaches all of them.
    /// </summary>
    private readonly List<MapEditorViewModel> _open = [];

    public MapEditorTests()
    {
        // Set before any session or load exists, because loading reads LocalSettings. A fresh
        // folder for each test keeps another test's settings out.
        LocalSettings.Folder = Directory.CreateTempSubdirectory("ixvitor-settings").FullName;
        var session = new Session(new DemoSwis(), new ServerAddress("demo.local", 17774, null), false, backupFolder: _backups);
        _state = new AppState(session);
    }

    /// <summary>
    /// Stops live status on every editor this test opened, so none keeps running after the test
    /// ends.
    /// </summary>
    public void Dispose() => _open.ForEach(e => e.StopLiveStatus());

    // "Ixvitor Test Map": HQ devices 4, 6-10 and a node (99) SolarWinds no longer has; tagged 192.0.2.0/24.
    private async Task<MapEditorViewModel> Open(string name = "Ixvitor Test Map", AppState? state = null)
    {
        // Lets a test open the map through a different session, as the unreachable-server test
        // does with RealServer.
        state ??= _state;
        // Single throws when no map has the name or several do, so a wrong name fails here instead
        // of in a later assertion.
        var map = (await state.Session.Maps.ListMapsAsync()).Single(m => m.DisplayName == name);
        var editor = new MapEditorViewModel(state, map);
        _open.Add(editor);
        await editor.LoadAsync();
        // Checking Error right after LoadAsync makes a failed load fail the test here, not later
        // on an empty workspace.
        Assert.Null(editor.Error);
        return editor;
    }

    /// <summary>
    /// Single throws if the node is absent or appears twice, which the held-twice test avoids by
    /// not calling this.
    /// </summary>
    private static CanvasNode Node(MapEditorViewModel editor, int id) => editor.Workspace.Nodes.Single(n => n.NodeId == id);

    [Fact]
    public async Task Opening_a_map_loads_its_devices_with_their_health()
    {
        var editor = await Open();

        // Seven is the six HQ devices (4 and 6 through 10) plus node 99, so a node the server no
        // longer knows is still placed.
        Assert.Equal(7, editor.Workspace.Nodes.Count);
        Assert.Equal(DeviceHealth.Down, Node(editor, 9).Health);
        Assert.Equal(DeviceHealth.Alert, Node(editor, 8).Health);     // up, with an active alert
        Assert.Equal(DeviceHealth.Up, Node(editor, 4).Health);
        // Node 9 is the only device expected Down, hence "1 down".
        Assert.Contains("1 down", editor.StatusSummary);
        // Loading alone must not count as an unsaved change.
        Assert.False(editor.HasChanges);
    }

    [Fact]
    public async Task A_device_added_through_the_search_is_saved_after_a_backup_and_the_next_load_has_it()
    {
        var editor = await Open();

        editor.AddQuery = "core-sw-02";
        // Assert.Single both checks that the search found exactly one device and hands that result
        // to the command.
        editor.AddDeviceCommand.Execute(Assert.Single(editor.AddResults));
        Assert.Equal("1 added, not saved yet", editor.ChangeSummary);
        Assert.True(editor.CanSave);
        // SaveAsync returns true on success; the assertions below then look for the backup it
        // wrote.
        Assert.True(await editor.SaveAsync());

        Assert.True(File.Exists(editor.BackupPath));
        Assert.StartsWith(_backups, editor.BackupPath);
        // The search used the short name, but the reloaded node 5 carries the full caption.
        Assert.Equal("core-sw-02.example.net", Node(await Open(), 5).Label);
    }

    // Two editors on one session find where the events are kept at the same time.
    [Fact]
    public async Task Two_maps_opened_at_once_read_their_events_from_one_source_each()
    {
        // Both loads run concurrently on the one _state, so each has to find the events source
        // while the other does.
        var editors = await Task.WhenAll(Open(), Open());

        Assert.All(editors, e => Assert.Contains("(Orion.OLM.LogEntry),", e.Workspace.EventsNote));
    }

    [Fact]
    public async Task A_device_removed_and_saved_is_gone_from_the_next_load()
    {
        var editor = await Open();

        editor.Workspace.SelectOnly(Node(editor, 10));
        editor.Workspace.RemoveSelectedCommand.Execute(null);
        // RemovedCount is the pending removal, counted before any save.
        Assert.Equal(1, editor.RemovedCount);
        Assert.True(await editor.SaveAsync());

        // A second editor reads the saved map, so node 10 missing there shows the removal was
        // stored.
        Assert.DoesNotContain((await Open()).Workspace.Nodes, n => n.NodeId == 10);
    }

    [Fact]
    public async Task The_keep_current_check_lists_a_missing_device_and_an_ignored_one_stays_out()
    {
        var editor = await Open();

        // The check box is shown because this map carries a tag.
        Assert.True(editor.ShowCheckBox);
        var missing = editor.MissingDevices.Single(d => d.NodeId == 11);     // acc-sw-04, in the tag's subnet
        await editor.IgnoreMissingCommand.ExecuteAsync(missing);

        // The ignored device leaves the current list at once.
        Assert.DoesNotContain(editor.MissingDevices, d => d.NodeId == 11);
        var next = await Open();
        // A newly loaded editor also leaves node 11 out, so the ignore is stored, while node 5 is
        // still reported missing: only the chosen device is ignored.
        Assert.DoesNotContain(next.MissingDevices, d => d.NodeId == 11);
        Assert.Contains(next.MissingDevices, d => d.NodeId == 5);
    }

    [Fact]
    public async Task A_change_made_elsewhere_after_loading_is_reported_before_saving()
    {
        var editor = await Open();
        // Null means nothing changed on the server since this editor loaded.
        Assert.Null(await editor.CheckForOutsideChangesAsync());

        var elsewhere = await Open();
        // A second editor moves node 4 and saves, a change this editor did not make.
        elsewhere.Workspace.Move(Node(elsewhere, 4), 640, 640);
        Assert.True(await elsewhere.SaveAsync());

        var diff = await editor.CheckForOutsideChangesAsync();
        Assert.NotNull(diff);
        // One moved node gives Moved equal to 1 in the difference.
        Assert.Equal(1, diff.Moved);
    }

    [Fact]
    public async Task Node_details_show_parents_and_children_and_a_simulated_outage_marks_what_goes_dark()
    {
        var editor = await Open();
        var dist = Node(editor, 6);

        await editor.Details.ShowAsync(dist);

        Assert.Equal(["core-sw-01.example.net", "core-sw-02.example.net"], editor.Details.DependsOn.Select(r => r.Name).Order());
        Assert.Equal(["acc-sw-01.example.net", "acc-sw-02.example.net"], editor.Details.DependedOnBy.Select(r => r.Name).Order());
        // Highlights are keyed by node id: node 4 is marked as a parent of node 6 and node 8 as a
        // child.
        Assert.Equal(Highlight.Parent, editor.Workspace.Highlights[4]);
        Assert.Equal(Highlight.Child, editor.Workspace.Highlights[8]);

        // Simulates an outage of node 6, the node whose details are shown.
        editor.Details.SimulateOutageCommand.Execute(null);

        Assert.Equal(DeviceHealth.Down, editor.Workspace.HealthOf(dist));
        // Node 8, a child of node 6, becomes Unknown, while its parent node 4 stays Up.
        Assert.Equal(DeviceHealth.Unknown, editor.Workspace.HealthOf(Node(editor, 8)));
        Assert.Equal(DeviceHealth.Up, editor.Workspace.HealthOf(Node(editor, 4)));
        Assert.Contains("2 device(s) turn Unreachable", editor.Workspace.SimulationText);
    }

    [Fact]
    public async Task Refreshing_node_details_while_the_server_cannot_be_reached_keeps_the_panel()
    {
        // Wrapped in RealServer, so the session treats the server as real and a table can later be
        // made unreachable.
        var swis = new RealServer(new DemoSwis());
        var editor = await Open(state: new AppState(new Session(swis, new ServerAddress("demo.local", 17774, null), false, backupFolder: _backups)));
        await editor.Details.ShowAsync(Node(editor, 6));

        // From here on, any query naming Orion.Dependencies throws SwisConnectionException.
        swis.Unreachable = "Orion.Dependencies";
        await editor.Details.RefreshCommand.ExecuteAsync(null);

        // The refresh fails, yet the two parents shown before are still listed.
        Assert.Equal(2, editor.Details.DependsOn.Count);
    }

    [Fact]
    public async Task The_filter_hides_what_does_not_match()
    {
        var editor = await Open();
        var filter = editor.Workspace.Filter;
        // Awaited first, so Groups holds the Status group the next lines pick from.
        await filter.EnsureLoadedAsync();

        // With HideOthers on and only Down checked, node 9 (down) stays visible and node 4 (up) is
        // hidden.
        filter.HideOthers = true;
        filter.Groups.Single(g => g.Name == "Status").Choices.Single(c => c.Label == "Down").IsChecked = true;

        Assert.False(editor.Workspace.IsHidden(Node(editor, 9)));
        Assert.True(editor.Workspace.IsHidden(Node(editor, 4)));
    }

    // A map can hold one device twice; the overlap check keys nodes by opid, tidying up by node id.
    [Fact]
    public async Task A_device_held_twice_is_checked_for_overlaps()
    {
        var inventory = await _state.InventoryAsync();
        var workspace = new LayoutWorkspace();
        var held = inventory.ById[4];

        // Two entries for node 4 with the same opid, both at 0,0, so they sit on top of each
        // other.
        workspace.Load(inventory, [new(4, held.Opid, held.Caption, 0, 0), new(4, held.Opid, held.Caption, 0, 0)], null);

        // The pair counts as one collision.
        Assert.Equal(1, workspace.CollisionCount);
        workspace.TidyUp();
        // Both entries share node id 4, so after TidyUp they end up in the same column.
        Assert.Equal(workspace.Nodes[0].X, workspace.Nodes[1].X);
    }
}
