using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Xunit;

namespace Ixvitor.Tests;

/// <summary>The Build and drawing pages over the demo network, as MainViewModel makes them, through to the write.</summary>
public class BuildWriteTests
{
    private static (Session Session, string Backups) Demo()
    {
        var backups = Directory.CreateTempSubdirectory("ixvitor-backups").FullName;
        return (new Session(new DemoSwis(), new ServerAddress("demo.local", 17774, null), false, backupFolder: backups), backups);
    }

    /// <summary>Branch 1's subnet picked, tiered and laid out; the writer pointed at a map with its name confirmed.</summary>
    private static async Task<BuildViewModel> BuildBranchAsync(Session session, string mapName)
    {
        var build = new BuildViewModel(new AppState(session));
        await build.InitializeAsync();
        build.Discovered.Single(d => d.Network.ToString() == "198.51.100.0/24").IsChecked = true;
        await build.LoadSelectionCommand.ExecuteAsync(null);
        Assert.Equal(BuildStep.Review, build.Step);
        Assert.Equal([101, 102, 103, 104, 105], build.Rows.Select(r => r.Node.NodeId).Order());

        await build.PreviewCommand.ExecuteAsync(null);
        Assert.Equal(BuildStep.Preview, build.Step);
        Assert.Equal([101, 102, 103, 104, 105], build.Workspace.Nodes.Select(n => n.NodeId).Order());

        var writer = build.Writer;
        await writer.LoadMapsAsync();
        writer.SelectedMap = writer.Maps.Single(m => m.DisplayName == mapName);
        await writer.RefreshPlanAsync();
        Assert.False(writer.CanWrite); // the name isn't typed yet
        writer.ConfirmName = mapName;
        return build;
    }

    [Fact]
    public async Task Build_from_a_subnet_writes_the_map_tagged_with_it_after_a_backup()
    {
        var (session, backups) = Demo();
        var build = await BuildBranchAsync(session, "Lab Rack");
        var writer = build.Writer;
        writer.SetDependencies = false;
        await writer.RefreshPlanAsync();
        var dependencies = (await DependencyPlanner.ExistingAsync(session.Client)).Count;

        Assert.True(writer.CanWrite);
        await writer.WriteCommand.ExecuteAsync(null);

        Assert.Null(writer.Error);
        Assert.Contains("Lab Rack", writer.Result);
        Assert.Contains(MapBackups.List(backups, "MAPS-demo-3"), b => b.Path == writer.BackupPath);
        var map = writer.Maps.Single(m => m.DisplayName == "Lab Rack");
        var written = MapData.Devices((await session.Maps.LoadAsync(map)).Data).Select(d => d.Opid).Order();
        Assert.Equal(build.Workspace.Nodes.Select(n => n.Opid).Order(), written);
        Assert.Contains((await MapTags.ReadAsync(session.Client, map.ProjectId)).Subnets, n => n.ToString() == "198.51.100.0/24");
        Assert.Equal(dependencies, (await DependencyPlanner.ExistingAsync(session.Client)).Count);
    }

    [Fact]
    public async Task Write_creates_the_planned_dependencies_when_asked()
    {
        var (session, _) = Demo();
        var writer = (await BuildBranchAsync(session, "Lab Rack")).Writer;
        var planned = writer.DependencyPlan!.ToCreate.Select(d => (d.Parent.Uri, d.Child.Uri)).ToList();
        Assert.NotEmpty(planned);

        await writer.WriteCommand.ExecuteAsync(null);

        Assert.Null(writer.Error);
        var existing = (await DependencyPlanner.ExistingAsync(session.Client)).Select(e => (e.ParentUri, e.ChildUri));
        Assert.All(planned, p => Assert.Contains(p, existing));
        Assert.Empty(writer.DependencyPlan!.ToCreate); // the fresh plan finds them in place
    }

    [Fact]
    public async Task New_map_is_created_through_the_api_and_listed()
    {
        var (session, _) = Demo();
        var writer = new BuildViewModel(new AppState(session)).Writer;
        await writer.LoadMapsAsync();
        var name = writer.SuggestedMapName();

        await writer.CreateMapAsync(name);

        Assert.Null(writer.Error);
        Assert.Equal(name, writer.SelectedMap?.DisplayName);
        Assert.Contains(await session.Maps.ListMapsAsync(), m => m.DisplayName == name);
    }

    [Fact]
    public async Task A_graphml_drawing_is_matched_by_name_and_address_previewed_and_written()
    {
        var (session, _) = Demo();
        var path = Path.Combine(Directory.CreateTempSubdirectory("ixvitor-drawing").FullName, "campus.graphml");
        File.WriteAllText(path, """
            <graphml xmlns="http://graphml.graphdrawing.org/xmlns">
              <key id="n" for="node" attr.name="label"/>
              <key id="ip" for="node" attr.name="address"/>
              <key id="x" for="node" attr.name="x"/>
              <key id="y" for="node" attr.name="y"/>
              <graph edgedefault="undirected">
                <node id="a"><data key="n">core-sw-01</data><data key="x">0</data><data key="y">0</data></node>
                <node id="b"><data key="n">Switch in the IDF</data><data key="ip">192.0.2.18</data><data key="x">0</data><data key="y">480</data></node>
                <node id="c"><data key="n">Coffee machine</data><data key="x">480</data><data key="y">480</data></node>
                <edge source="a" target="b"/>
              </graph>
            </graphml>
            """);
        var visio = new VisioViewModel(new AppState(session));

        visio.OpenFile(path);
        await visio.MatchPageCommand.ExecuteAsync(null);
        Assert.Equal(VisioStep.Match, visio.Step);
        Assert.Equal([4, 8], visio.Rows.Where(r => r.IsMatched).Select(r => r.Node!.NodeId).Order());
        Assert.Equal(3, visio.Rows.Count);

        visio.PreviewCommand.Execute(null);
        Assert.Equal([4, 8], visio.Workspace.Nodes.Select(n => n.NodeId).Order());

        var writer = visio.Writer;
        await writer.LoadMapsAsync();
        writer.SelectedMap = writer.Maps.Single(m => m.DisplayName == "Campus Core");
        writer.SetDependencies = false;
        await writer.RefreshPlanAsync();
        writer.ConfirmName = "Campus Core";
        await writer.WriteCommand.ExecuteAsync(null);

        Assert.Null(writer.Error);
        var written = MapData.Devices((await session.Maps.LoadAsync(writer.SelectedMap!)).Data).Select(d => d.Opid).Order();
        Assert.Equal(["0_Orion.Nodes_4", "0_Orion.Nodes_8"], written);

        // Another drawing starts over: the last one's matches and step are gone.
        visio.OpenFile(path);
        Assert.Equal(VisioStep.File, visio.Step);
        Assert.Empty(visio.Rows);
    }
}
