/*
 * Exercises the Dependencies page against one DemoSwis per test instance; xUnit builds a new
 * instance for each test, so one test's writes do not carry into the next. The page plans parent
 * and child rows from a chosen root, creates or deletes dependencies and switches a device's mode.
 * The tests re-plan by setting Root again to see the server's new state.
 */
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Swis;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>The Dependencies page over the demo network, made as MainViewModel makes it.</summary>
public class DependenciesPageTests
{
    /// <summary>
    /// Kept as a field so tests can read the server directly or block its writes.
    /// </summary>
    private readonly DemoSwis _swis = new();
    private readonly DependenciesViewModel _page;

    public DependenciesPageTests()
    {
        var session = new Session(_swis, new ServerAddress("demo.local", 17774, null), false,
            backupFolder: Directory.CreateTempSubdirectory("ixvitor-backups").FullName);
        _page = new DependenciesViewModel(new AppState(session));
    }

    // Loading picks the default root (the big campus); the hand-made estate is planned from its core.
    private void PlanFrom(int rootId) => _page.Root = _page.Roots.Single(n => n.NodeId == rootId);

    /// <summary>
    /// Uses First, not Single, because a child can appear on more than one row.
    /// </summary>
    private DependencyRow RowOf(string child) => _page.Rows.First(r => r.Child == child);

    [Fact]
    public async Task Plans_parents_and_children_from_the_chosen_root()
    {
        await _page.LoadAsync();
        PlanFrom(102); // the branch core: its router now hangs below it

        Assert.Contains(_page.Rows, r => r.Parent == "br1-core-sw-01.example.net" && r.Child == "br1-rtr-01.example.net");
        Assert.Contains(_page.Rows, r => r.Parent == "br1-rtr-01.example.net" && r.Child == "core-rtr-01.example.net");
        // The chosen root must not appear as anyone's child.
        Assert.DoesNotContain(_page.Rows, r => r.Child == "br1-core-sw-01.example.net");
    }

    [Fact]
    public async Task Creating_the_selected_makes_them_existing_on_reload()
    {
        await _page.LoadAsync();
        PlanFrom(4);
        // Counted before creating, so the later check shows exactly the two new rows turned
        // existing.
        int existed = _page.Rows.Count(r => r.Exists);
        _page.SelectNoneCommand.Execute(null);
        // esx-01 has two planned parents, which is why two dependencies are created.
        foreach (var r in _page.Rows.Where(r => r.Child == "esx-01")) r.IsSelected = true;

        await _page.CreateSelectedAsync();
        PlanFrom(4);

        Assert.Equal("Created 2 dependencies.", _page.Result);
        Assert.All(_page.Rows.Where(r => r.Child == "esx-01"), r => Assert.True(r.Exists));
        Assert.Equal(existed + 2, _page.Rows.Count(r => r.Exists));
    }

    [Fact]
    public async Task Deleting_own_removes_only_Ixvitors()
    {
        await _page.LoadAsync();
        // Six dependencies belong to Ixvitor at the start (see the last test); afterwards only the
        // two described "added by hand" remain.
        await _page.DeleteOwnAsync();

        Assert.Equal(0, _page.OwnCount);
        var left = await DependencyPlanner.ExistingAsync(_swis);
        Assert.Equal(["added by hand", "added by hand"], left.Select(d => d.Description));
    }

    [Fact]
    public async Task Switching_a_device_to_manual_and_back_changes_its_mode()
    {
        await _page.LoadAsync();
        PlanFrom(4);

        // Each call flips the mode, and re-planning reads the new mode back from the server.
        await _page.SwitchModeAsync(RowOf("acc-sw-01.example.net"));
        PlanFrom(4);
        Assert.Equal("Manual", RowOf("acc-sw-01.example.net").ModeText);

        await _page.SwitchModeAsync(RowOf("acc-sw-01.example.net"));
        PlanFrom(4);
        Assert.Equal("Automatic", RowOf("acc-sw-01.example.net").ModeText);
        Assert.Null(_page.Error);
    }

    [Fact]
    public async Task A_refused_write_leaves_its_error_on_the_page()
    {
        await _page.LoadAsync();
        // Setting WritesBlockedBy makes the demo refuse writes with that text.
        _swis.WritesBlockedBy = "This account may not change dependencies.";

        await _page.DeleteOwnAsync();

        Assert.Equal("This account may not change dependencies.", _page.Error);
        // The refused delete leaves all six of Ixvitor's dependencies in place.
        Assert.Equal(6, _page.OwnCount);
    }
}
