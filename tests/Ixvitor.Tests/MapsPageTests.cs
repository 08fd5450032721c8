/*
 * Drives MapsViewModel over a DemoSwis session. Scan runs the refresh command and then awaits
 * OutdatedAsync, so freshness is worked out before rows are read. Tests cover freshness, saving a
 * tag, updating outdated maps with backups, reporting a failed update, listing devices on no map,
 * and restoring a backup. Each test gets its own session and backup folder, so edits made in one
 * test stay in that test.
 */
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Health;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>The Maps page over the demo network, as MainViewModel makes it; each scan is awaited through OutdatedAsync.</summary>
public class MapsPageTests
{
    private readonly string _backups = Directory.CreateTempSubdirectory("ixvitor-backups").FullName;
    private readonly Session _session;
    private readonly MapsViewModel _maps;

    public MapsPageTests()
    {
        _session = new Session(new DemoSwis(), new ServerAddress("demo.local", 17774, null), false, backupFolder: _backups);
        // The three callbacks do nothing; these tests read the view model's own properties
        // instead.
        _maps = new MapsViewModel(new AppState(_session), _ => { }, _ => { }, _ => { });
    }

    private async Task<MapRow> Scan(string name)
    {
        await _maps.RefreshCommand.ExecuteAsync(null);
        // Awaited so the freshness scan started by the refresh has finished before AllMaps is
        // read.
        await _maps.OutdatedAsync();
        return _maps.AllMaps.Single(r => r.DisplayName == name);
    }

    [Fact]
    public async Task Maps_are_listed_with_their_freshness_and_the_outdated_count()
    {
        var core = await Scan("Campus Core");

        // The demo network has five maps.
        Assert.Equal(5, _maps.FilteredMaps.Count);
        Assert.Equal(StatusKind.Good, core.FreshnessKind);
        var lab = _maps.AllMaps.Single(r => r.DisplayName == "Lab Rack");
        Assert.Equal(StatusKind.Warning, lab.FreshnessKind);
        Assert.Equal("4 new", lab.UpdateText);                 // the Site = Branch 1 tag reaches four more devices
        // "4" here counts outdated maps, which happens to equal Lab Rack's four new devices.
        // Calling OutdatedAsync again gives the same count.
        Assert.Equal("4", _maps.OutdatedText);
        Assert.Equal(4, (await _maps.OutdatedAsync()).Count);
    }

    [Fact]
    public async Task A_saved_tag_is_read_back_by_the_next_scan()
    {
        // SaveTagAsync writes to the selected row's map.
        _maps.SelectedRow = await Scan("Campus Core");

        Assert.True(await _maps.SaveTagAsync("198.51.100.0/28", "Site = Branch 1"));
        var core = await Scan("Campus Core");

        Assert.Equal("198.51.100.0/28", core.Tag.SubnetsText);
        Assert.Equal([new PropertyMatch("Site", "Branch 1")], core.Tag.Properties);
        // The new Site tag reaches devices the map lacks, so Campus Core turns from Good to
        // Warning.
        Assert.Equal(StatusKind.Warning, core.FreshnessKind);      // the branch devices aren't on it yet
    }

    [Fact]
    public async Task Update_outdated_maps_adds_the_missing_devices_after_a_backup_and_the_next_scan_finds_them_current()
    {
        await Scan("Lab Rack");
        var chosen = (await _maps.OutdatedAsync()).Where(r => r.DisplayName is "Lab Rack" or "Ixvitor Test Map").ToList();
        // The missing opids are captured before updating, since the rescan replaces each row's
        // Freshness.
        var missing = chosen.ToDictionary(r => r.Map.ProjectId, r => r.Freshness!.Missing.Select(n => n.Opid).ToList());
        _maps.SelectedRow = chosen[0];                               // a selection's reload once cleared the notice

        await _maps.UpdateAllAsync(chosen);
        // Awaits the rescan, so the rows read below reflect the updated maps.
        await _maps.OutdatedAsync();

        Assert.Contains("Updated 2 map(s)", _maps.Notice);
        Assert.Null(_maps.Error);
        foreach (var row in chosen)
        {
            var now = MapData.Devices((await _session.Maps.LoadAsync(row.Map)).Data).Select(d => d.Opid);
            // Every device that was missing is now on the stored map.
            Assert.Subset(now.ToHashSet(), missing[row.Map.ProjectId].ToHashSet());
            // Each map gets exactly one backup, holding the map's device count from before the
            // update.
            Assert.Equal(row.DeviceOpids.Count, Assert.Single(MapBackups.List(_backups, row.Map.ProjectId)).DeviceCount);
            Assert.True(_maps.AllMaps.Single(r => r.Map.ProjectId == row.Map.ProjectId).Freshness!.UpToDate);
        }
    }

    [Fact]
    public async Task Update_outdated_maps_says_why_when_the_devices_cannot_be_read()
    {
        // RealServer lets the test cut off one table after the maps are scanned.
        var swis = new RealServer(new DemoSwis());
        var maps = new MapsViewModel(new AppState(new Session(swis, new ServerAddress("demo.local", 17774, null), false, backupFolder: _backups)),
            _ => { }, _ => { }, _ => { });
        await maps.RefreshCommand.ExecuteAsync(null);
        var chosen = await maps.OutdatedAsync();

        swis.Unreachable = "Orion.TopologyConnections";
        // The update needs Orion.TopologyConnections. The failure ends up in Error, not as an
        // exception out of UpdateAllAsync.
        await maps.UpdateAllAsync(chosen);

        Assert.Contains("Couldn't reach", maps.Error);
    }

    [Fact]
    public async Task Devices_on_no_map_are_listed_and_network_only_leaves_out_endpoints()
    {
        // The scan fills AllMaps before the unmapped devices are asked for.
        await Scan("Lab Rack");

        var all = await _maps.UnmappedAsync();
        var mapped = _maps.AllMaps.SelectMany(r => r.DeviceOpids).ToHashSet();

        Assert.Equal(_maps.UnmappedCount, all.Count);
        // ups-01 has no map and counts as an Endpoint.
        Assert.Contains(all, d => d.Name == "ups-01" && d.Tier == Tier.Endpoint);
        // As the dialog's "Network devices only" box filters.
        Assert.Equal(["br1-rtr-01.example.net", "br1-acc-sw-01.example.net", "br1-acc-sw-02.example.net"],
            all.Where(d => d.Tier != Tier.Endpoint).Select(d => d.Name));
    }

    [Fact]
    public async Task Restoring_a_backup_puts_the_map_back_after_a_safety_copy()
    {
        var lab = await Scan("Lab Rack");
        // The raw map data is kept from before the update, to compare with after the restore.
        string before = (await _session.Maps.LoadAsync(lab.Map)).RawData;
        await _maps.UpdateAllAsync([lab]);

        var backups = new BackupsViewModel(_session, lab.Map, null);
        bool restored = false;
        backups.Restored += () => restored = true;
        // Refresh lists this map's backups before RestoreAsync runs.
        backups.Refresh();
        await backups.RestoreAsync();

        Assert.Equal(before, (await _session.Maps.LoadAsync(lab.Map)).RawData);
        Assert.True(restored);
        Assert.Null(backups.Error);
        // Lab Rack held 1 device, and the update's 4 new devices made 5. The safety copy taken
        // before restoring holds 5, and the backup restored holds 1.
        Assert.Equal([5, 1], backups.Backups.Select(b => b.DeviceCount));   // the safety copy of the updated map, then the one restored
    }
}
