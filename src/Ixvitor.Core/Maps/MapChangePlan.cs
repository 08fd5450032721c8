using Ixvitor.Core.Inventory;
using Ixvitor.Core.Layout;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

/// <summary>
/// Where the map's metricsPillVisibility property is now, and what the editor wants it to be. Stored as the English words Ixvitor writes:
/// "always", "problematic", "never".
/// </summary>
public static class LinkMetricsValues
{
    /// <summary>
    /// Any other value gives null, which as a MetricsChange means the property is left as it is.
    /// </summary>
    public static string? ToStored(LinkMetrics m) => m switch
    {
        LinkMetrics.Always => "always",
        LinkMetrics.OnlyWhenProblem => "problematic",
        LinkMetrics.Never => "never",
        _ => null,
    };

    /// <summary>What a stored value means, for display. Anything else is shown as it is.</summary>
    public static string Describe(string? stored) => stored switch
    {
        "always" => "Always",
        "problematic" => "Only when there's a problem",
        "never" => "Never",
        null => "not set",
        _ => stored,
    };
}

/// <summary>Something the editor would have to take away. Shown to the user before it happens.</summary>
public sealed record PlannedRemoval(string Opid, string Label, int X, int Y);
public sealed record PlannedMove(string Opid, string Label, int FromX, int FromY, int ToX, int ToY);
public sealed record PlannedAdd(string Opid, string Label, int X, int Y);

/// <summary>What <see cref="MapWriter.WriteAsync"/> would do. Computing it changes nothing anywhere.</summary>
public sealed class MapChangePlan
{
    public required MapSummary Map { get; init; }
    public required IReadOnlyList<PlannedMove> Moves { get; init; }
    public required IReadOnlyList<PlannedAdd> Adds { get; init; }
    /// <summary>
    /// Listed whether or not RemoveOthers is set; only when it is are they removed.
    /// </summary>
    public required IReadOnlyList<PlannedRemoval> NotInLayout { get; init; }
    public required int Unchanged { get; init; }
    public required IReadOnlyList<Collision> Collisions { get; init; }
    public required bool RemoveOthers { get; init; }

    /// <summary>
    /// What the map's metricsPillVisibility property will be set to, stored as its English words — or null to leave it as it is.
    /// </summary>
    public string? MetricsChange { get; init; }

    /// <summary>The property's value now, for the preview.</summary>
    public string? MetricsBefore { get; init; }

    /// <summary>
    /// Devices outside the layout count as changes only when they are to be removed; otherwise a
    /// plan with nothing else has nothing to write.
    /// </summary>
    public bool HasChanges => Moves.Count > 0 || Adds.Count > 0 || (RemoveOthers && NotInLayout.Count > 0) || MetricsChange != null;

    /// <summary>
    /// Reads like "2 to add, 1 to move, 5 unchanged, 3 kept as they are", with the link metrics
    /// part only when it changes.
    /// </summary>
    public string Summary => $"{Adds.Count} to add, {Moves.Count} to move, {Unchanged} unchanged, " +
        (RemoveOthers ? $"{NotInLayout.Count} to remove" : $"{NotInLayout.Count} kept as they are") +
        (MetricsChange == null ? "" : $", link metrics → {LinkMetricsValues.Describe(MetricsChange)}");
}

public sealed class MapWriteRefusedException(string message) : Exception(message);
