using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Dependencies;

/// <summary>
/// Per-device dependency management from the device inspector: each device follows the
/// planned tree unless it's switched to manual, in which case several parents can be added.
/// Manual parents are created by hand and tagged so that Sync doesn't delete them;
/// switching back to automatic removes the manual ones and recreates the device's
/// planned dependencies.
/// </summary>
public static class DeviceDependencies
{
    const string Source = "Dependencies";

    /// <summary>Marker in the description that keeps sync away from a manual dependency.</summary>
    public const string ManualTag = "Set manually in Ixvitor";

    /// <summary>How this device's dependencies are managed, read from what's actually in SolarWinds.</summary>
    public static DependencyMode ModeOf(string childUri, IEnumerable<ExistingDependency> existing) =>
        existing.Any(e => e.IsManual && Same(e.ChildUri, childUri)) ? DependencyMode.Manual : DependencyMode.Automatic;

    /// <summary>
    /// Switches a device to manual: nothing is removed, manual parents are added by hand,
    /// but Ixvitor's own dependencies are re-tagged as manual too so sync leaves them alone.
    /// </summary>
    public static async Task<int> MakeManualAsync(ISwis swis, NetworkNode device, CancellationToken ct = default)
    {
        // Reads the current state from SolarWinds rather than trusting a list the caller holds.
        var existing = await DependencyPlanner.ExistingAsync(swis, ct);
        var mine = existing.Where(e => e.CreatedByIxvitor && Same(e.ChildUri, device.Uri)).ToList();
        foreach (var dep in mine)
        {
            try
            {
                // Retagging keeps the same parent and child, so the device never loses the
                // dependency.
                await swis.UpdateAsync(dep.Uri, new Dictionary<string, object?> { ["Description"] = ManualDescription() }, ct);
            }
            catch (SwisRequestException)
            {
                // The description couldn't be updated: replace the dependency with a copy
                // tagged as manual instead.
                await swis.DeleteAsync(dep.Uri, ct);
                // The delete runs before the create, so if the create fails the dependency is
                // gone. The copy keeps the original name, parent and child.
                await CreateAsync(swis, dep.Name, dep.ParentUri, dep.ChildUri, ManualDescription(), ct);
            }
        }
        AppLog.Instance.Info(Source, $"{device.Caption} set to manual dependencies ({mine.Count} kept as manual).");
        // Counts Ixvitor's dependencies that became manual, not manual ones added earlier.
        return mine.Count;
    }

    /// <summary>
    /// Switches a device back to automatic: its manual dependencies are removed,
    /// then its planned dependencies are created.
    /// </summary>
    public static async Task<(int Removed, int Created)> MakeAutomaticAsync(ISwis swis, NetworkNode device,
        NetworkInventory scope, IReadOnlyDictionary<int, TierAssignment> tiers, CancellationToken ct = default)
    {
        var existing = await DependencyPlanner.ExistingAsync(swis, ct);
        // Only manual entries are removed; automatic ones stay and count as existing when
        // planning.
        var manual = existing.Where(e => e.IsManual && Same(e.ChildUri, device.Uri)).ToList();
        foreach (var dep in manual)
            await swis.DeleteAsync(dep.Uri, ct);

        // Plan against the whole tree, then create only this device's missing dependencies.
        var pollers = await DependencyPlanner.PollerIpsAsync(swis, ct);
        // Planning over the whole scope gives this device the same parents a full sync would. The
        // removed manual entries are left out of existing, so pairs among them that lie on the
        // planned tree are proposed again.
        var plan = DependencySync.Plan(scope, tiers,
            existing.Except(manual).ToList(),
            DependencyPlanner.DefaultRoot(scope, tiers, pollers),
            autoDependenciesOn: false);
        int created = 0;
        // Only this device's rows are created; other devices' missing dependencies are left alone.
        foreach (var d in plan.ToCreate.Where(d => d.Child.NodeId == device.NodeId))
        {
            await CreateAsync(swis, d.Name, d.Parent.Uri!, d.Child.Uri!,
                $"{DependencyPlanner.Tag} on {DateTime.Now:yyyy-MM-dd}", ct);
            created++;
        }
        AppLog.Instance.Success(Source, $"{device.Caption} set to automatic dependencies: {manual.Count} removed, {created} created.");
        return (manual.Count, created);
    }

    /// <summary>Adds a manual dependency: <paramref name="child"/> depends on <paramref name="parent"/>.</summary>
    public static async Task AddParentAsync(ISwis swis, NetworkNode parent, NetworkNode child, CancellationToken ct = default)
    {
        // Both checks run before any request, so an invalid pair never reaches SolarWinds.
        if (parent.Uri is null || child.Uri is null)
            throw new InvalidOperationException("Both devices need a SolarWinds address.");
        if (parent.NodeId == child.NodeId) throw new InvalidOperationException("A device can't depend on itself.");
        // The ManualTag description is what keeps sync from removing this dependency.
        await CreateAsync(swis, parent.ShortName + " → " + child.ShortName, parent.Uri, child.Uri, ManualDescription(), ct);
        AppLog.Instance.Success(Source, $"{child.Caption} now depends on {parent.Caption}.");
    }

    /// <summary>Removes one of a manual device's dependencies. Automatic ones need auto-dependencies off to change in SolarWinds.</summary>
    public static async Task RemoveAsync(ISwis swis, ExistingDependency dep, CancellationToken ct = default)
    {
        // Refused before the call, because SolarWinds manages auto-made entries itself.
        if (dep.AutoManaged)
            throw new InvalidOperationException("SolarWinds made this one automatically; turn off its auto dependencies to change it.");
        await swis.DeleteAsync(dep.Uri, ct);
        AppLog.Instance.Info(Source, $"Removed dependency {dep.Name}.");
    }

    static Task<string> CreateAsync(ISwis swis, string name, string parentUri, string childUri, string description, CancellationToken ct) =>
        swis.CreateAsync("Orion.Dependencies", new Dictionary<string, object?>
        {
            ["Name"] = name,
            ["ParentUri"] = parentUri,
            ["ChildUri"] = childUri,
            ["Description"] = description,
        }, ct);

    static string ManualDescription() => $"{ManualTag} on {DateTime.Now:yyyy-MM-dd}";

    /// <summary>
    /// URIs compare case-insensitively here, unlike the exact tuple match in
    /// DependencyPlanner.CreateAsync.
    /// </summary>
    static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
