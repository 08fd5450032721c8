/*
 * Drives the start-up paths against the in-memory demo server. A Session over DemoSwis feeds an
 * AppState, and the Overview page and the map repository read from that. DemoSession makes a fresh
 * backup folder on each call, so backups from one test do not show up in another. The login test
 * writes LocalSettings.Folder, which is shared by the whole process.
 */
using System.Text.Json.Nodes;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>The start's own joins: the demo session as App makes it, the pages over it as MainViewModel makes them.</summary>
[Collection("LocalSettings")]
public class DemoStartTests
{
    private static Session DemoSession(out string backups)
    {
        // A new temp folder per call keeps MapBackups.List from seeing another test's backups.
        backups = Directory.CreateTempSubdirectory("ixvitor-backups").FullName;
        return new Session(new DemoSwis(), new ServerAddress("demo.local", 17774, null), false, backups);
    }

    [Fact]
    public async Task Overview_shows_the_demo_servers_version_and_counts()
    {
        var session = DemoSession(out _);
        var state = new AppState(session);
        // The callbacks do nothing; the test reads only the page's properties.
        var overview = new OverviewViewModel(session, _ => { }, new MapsViewModel(state, _ => { }, _ => { }, _ => { }));

        await overview.RefreshAsync();

        Assert.Contains("demo", overview.Version);
        var inventory = await state.InventoryAsync();
        // Counts are shown with thousands separators ("N0"), so the expected text is formatted the
        // same way.
        Assert.Equal(inventory.Nodes.Count.ToString("N0"), overview.Nodes);
        Assert.Equal(inventory.Links.Count.ToString("N0"), overview.Links);
        // Maps is parsed with AllowThousands for the same reason, so "1,024" reads as 1024.
        Assert.True(int.Parse(overview.Maps, System.Globalization.NumberStyles.AllowThousands) > 0);
        // Refreshing must also record the server version on the session.
        Assert.Equal(overview.Version, session.SolarWindsVersion);
    }

    [Theory]
    [InlineData("", "Enter the SolarWinds server name")]
    [InlineData("https://", "valid server address")]
    public async Task Login_with_no_usable_server_says_why_and_makes_no_session(string server, string error)
    {
        LocalSettings.Folder = Directory.CreateTempSubdirectory("ixvitor-settings").FullName;
        var login = new LoginViewModel { Server = server, Username = "admin" };

        // The address fails checking before any request goes out, so the outcome is NotSent and no
        // session is made.
        var outcome = await login.ConnectAsync("secret");

        Assert.Equal(LoginOutcome.NotSent, outcome);
        Assert.Contains(error, login.Error);
        Assert.Null(login.Session);
    }

    [Fact]
    public async Task Map_repository_lists_loads_backs_up_and_writes()
    {
        var session = DemoSession(out var backups);
        var maps = await session.Maps.ListMapsAsync();
        Assert.NotEmpty(maps);
        Assert.Equal(maps.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase), maps);

        var map = maps[0];
        var project = await session.Maps.LoadAsync(map);
        var backup = session.Maps.Backup(project);
        var second = session.Maps.Backup(project);
        // Two backups of the same project in a row must land at different paths, so neither
        // overwrites the other.
        Assert.NotEqual(backup, second);
        // Each listed backup records how many devices it held, and that must match the map it was
        // taken from.
        Assert.Contains(MapBackups.List(backups, map.ProjectId), b => b.Path == backup && b.DeviceCount == MapData.Devices(project.Data).Count);

        var device = MapData.DeviceChildren(project.Data).First();
        var (x, y) = MapData.GetPosition(device);
        // Moving right by 64 and then reloading checks that the write reached the demo server and
        // not just the in-memory copy.
        MapData.SetPosition(device, x + 64, y);
        await session.Maps.WriteAllAsync(project, project.EntityCount, default);

        var again = await session.Maps.LoadAsync(map);
        Assert.Equal((x + 64, y), MapData.GetPosition(MapData.FindChild(again.Data, (string)device["id"]!)!));
    }
}
