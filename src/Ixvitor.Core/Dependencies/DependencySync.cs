using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.Core.Dependencies;

/// <summary>What a dependency sync would do, computed up front so the user can confirm it.</summary>
public sealed class DependencySyncPlan
{
    public required IReadOnlyList<ProposedDependency> ToCreate { get; init; }
    public required IReadOnlyList<ExistingDependency> ToRemove { get; init; }
    public required int AlreadyInPlace { get; init; }
    public required NetworkNode? Root { get; init; }
    /// <summary>Whether SolarWinds currently auto-creates dependencies; when off, keeping the
    /// tree complete is the whole point of this command.</summary>
    public required bool AutoDependenciesOn { get; init; }
    /// <summary>Devices in scope that have manual dependencies and were left alone.</summary>
    public int ManualDevices { get; init; }

    public bool HasChanges => ToCreate.Count > 0 || ToRemove.Count > 0;

    public string Summary => Root is null
        ? "No connected devices to base dependencies on"
        : $"{ToCreate.Count} to create, {ToRemove.Count} to remove, {AlreadyInPlace} already in place (starting from {Root.ShortName})" +
          (ManualDevices > 0 ? $", {ManualDevices} device(s) on manual left alone" : "");
}

/// <summary>Keeps SolarWinds dependencies matching the discovered topology.</summary>
public static class DependencySync
{
    const string Source = "Dependencies";

    public static async Task<DependencySyncPlan> PlanAsync(ISwis swis, NetworkInventory scope,
        IReadOnlyDictionary<int, TierAssignment> tiers, int? rootId = null, CancellationToken ct = default)
    {
        var existing = await DependencyPlanner.ExistingAsync(swis, ct);
        var pollers = await DependencyPlanner.PollerIpsAsync(swis, ct);
        // When the setting can't be read, the presence of any auto-managed dependency stands in as
        // evidence that auto-creation is on.
        bool auto = await AutoDependenciesEnabledAsync(swis, ct) ?? existing.Any(e => e.AutoManaged);
        var root = rootId is { } r && scope.ById.TryGetValue(r, out var chosen)
            ? chosen
            : DependencyPlanner.DefaultRoot(scope, tiers, pollers);
        return Plan(scope, tiers, existing, root, auto);
    }

    /// <summary>
    /// Pure planning from known inventory, for the devices sync plans over. Devices on
    /// manual don't count as already in place, get no dependency of their own, and keep
    /// any existing ones — only dependencies this application created get removed.
    /// </summary>
    public static DependencySyncPlan Plan(NetworkInventory scope, IReadOnlyDictionary<int, TierAssignment> tiers,
        IReadOnlyList<ExistingDependency> existing, NetworkNode? root, bool autoDependenciesOn)
    {
        // A device that is the child of any manual dependency counts as on manual. It gets no
        // proposed dependency, so its existing ones count neither as in place nor as removable.
        var manualChildren = existing.Where(e => e.IsManual).Select(e => e.ChildUri).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A null root yields an empty plan. Proposals whose parent or child has no URI are dropped
        // because they cannot be created.
        var proposed = root is null
            ? []
            : DependencyPlanner.Plan(scope, tiers, root.NodeId)
                .Where(d => d.Parent.Uri is not null && d.Child.Uri is not null && !manualChildren.Contains(d.Child.Uri!))
                .ToList();

        var desired = proposed.Select(d => (d.Parent.Uri!, d.Child.Uri!)).ToHashSet();
        var have = existing.Select(e => (e.ParentUri, e.ChildUri)).ToHashSet();
        // Nodes without a URI are skipped.
        var scopeUris = scope.Nodes.Select(n => n.Uri).OfType<string>().ToHashSet();
        return new()
        {
            ToCreate = proposed.Where(d => !have.Contains((d.Parent.Uri!, d.Child.Uri!))).ToList(),
            ToRemove = existing.Where(e => e.CreatedByIxvitor
                && scopeUris.Contains(e.ChildUri) && !manualChildren.Contains(e.ChildUri)
                && !desired.Contains((e.ParentUri, e.ChildUri))).ToList(),
            ManualDevices = scopeUris.Count(manualChildren.Contains),
            AlreadyInPlace = proposed.Count(d => have.Contains((d.Parent.Uri!, d.Child.Uri!))),
            Root = root,
            AutoDependenciesOn = autoDependenciesOn,
        };
    }

    /// <summary>Applies a plan: removes what this app created that no longer fits, adds what's missing.</summary>
    public static async Task<(int Created, int Removed)> ApplyAsync(ISwis swis, DependencySyncPlan plan,
        AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        // Deletes run before creates. Any failure propagates uncaught, leaving earlier changes
        // applied and skipping the log line.
        foreach (var d in plan.ToRemove)
            await swis.DeleteAsync(d.Uri, ct);
        var created = 0;
        foreach (var d in plan.ToCreate)
        {
            await swis.CreateAsync("Orion.Dependencies", new Dictionary<string, object?>
            {
                ["Name"] = d.Name,
                ["ParentUri"] = d.Parent.Uri,
                ["ChildUri"] = d.Child.Uri,
                ["Description"] = $"{DependencyPlanner.Tag} on {DateTime.Now:yyyy-MM-dd}",
            }, ct);
            created++;
        }
        log.Success(Source, $"Dependencies synced: {created} created, {plan.ToRemove.Count} removed, {plan.AlreadyInPlace} already in place.");
        // The removed count comes from the plan, which holds only because every delete above
        // completed without throwing.
        return (created, plan.ToRemove.Count);
    }

    /// <summary>The SolarWinds setting that auto-creates dependencies; null if it can't be read.</summary>
    public static async Task<bool?> AutoDependenciesEnabledAsync(ISwis swis, CancellationToken ct = default)
    {
        try
        {
            var row = (await swis.QueryAsync("SELECT CurrentValue FROM Orion.Settings WHERE SettingID = 'SWNetPerfMon-Settings-AutoDependency Enabled'", ct: ct)).FirstOrDefault();
            // A missing row means unknown. Otherwise any positive value means enabled, and an
            // unreadable value counts as 0, meaning off.
            return row is null ? null : Json.Number(row["CurrentValue"], 0d) > 0d;
        }
        catch (SwisRequestException) // setting not readable here
        {
            return null;
        }
    }
}
