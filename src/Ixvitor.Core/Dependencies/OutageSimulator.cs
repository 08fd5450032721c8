namespace Ixvitor.Core.Dependencies;

/// <summary>
/// Simulates the failure of a set of devices over dependency parents and reports
/// what stops being reachable. Mirrors Orion's dependency-aware alerting.
/// </summary>
/// <remarks>
/// <para>
/// A device whose parent is dead is effectively down too - it is alive, but it can no
/// longer be reached, so for operational purposes it is part of the same outage. Orion
/// suppresses the child's alert for the same reason.
/// </para>
/// <para>
/// The walk is the fixed point of "this device is unreachable if it has at least one
/// parent and none of them is reachable", seeded with the devices actually taken down.
/// A device with no parents at all can never become unreachable, however many of its
/// descendants fail. A linecard with one uplink has one parent and
/// is exposed; a switch with two independent uplinks has two and survives either one
/// going.
/// </para>
/// </remarks>
public static class OutageSimulator
{
    /// <summary>The result of a simulation.</summary>
    /// <param name="Down">The devices that were taken down.</param>
    /// <param name="Unreachable">Devices alive but made unreachable, transitively.</param>
    /// <param name="StillUp">Reachable devices that lost at least one parent but kept a live one.</param>
    public sealed record Result(
        IReadOnlySet<int> Down,
        IReadOnlySet<int> Unreachable,
        IReadOnlySet<int> StillUp)
    {
        /// <summary>
        /// How many of the affected devices stayed reachable: those that lost a parent
        /// but kept a redundant one.
        /// </summary>
        public int Protected => StillUp.Count;
    }

    /// <summary>
    /// Runs the simulation over a parent map keyed by node id.
    /// </summary>
    /// <param name="parentsOf">Each node's monitored parents.</param>
    /// <param name="down">The devices to take down.</param>
    public static Result Simulate(
        IReadOnlyDictionary<int, IReadOnlyCollection<int>> parentsOf,
        IEnumerable<int> down)
    {
        // Duplicates collapse here, and ids missing from the parent map still count as dead
        // parents.
        var failed = down.ToHashSet();
        var unreachable = new HashSet<int>();

        // Treating unreachable devices as dead lets the outage spread down any number of levels.
        bool Dead(int id) => failed.Contains(id) || unreachable.Contains(id);

        // Repeat until nothing changes. Bounded by the node count.
        bool changed;
        // Dictionary order changes only how many passes run, never the final sets.
        do
        {
            changed = false;
            foreach (var (id, parents) in parentsOf)
            {
                // The zero-parent check matters: All over an empty collection is true, so roots
                // would otherwise fall.
                if (failed.Contains(id) || unreachable.Contains(id) || parents.Count == 0)
                {
                    continue;
                }

                if (parents.All(Dead))
                {
                    unreachable.Add(id);
                    changed = true;
                }
            }
        } while (changed);

        // An alive child with at least one dead parent, whether that parent was taken
        // down directly or fell as a consequence.
        var stillUp = parentsOf
            .Where(kv => !Dead(kv.Key) && kv.Value.Any(Dead))
            .Select(kv => kv.Key)
            .ToHashSet();

        // Down holds every requested id, including ones the map never mentions.
        return new Result(failed, unreachable, stillUp);
    }

    /// <summary>
    /// Builds the parent map from the monitored dependencies.
    /// </summary>
    public static Dictionary<int, IReadOnlyCollection<int>> ParentsOf(
        IEnumerable<ExistingDependency> dependencies,
        Func<string, int?> nodeIdOfUri)
    {
        var map = new Dictionary<int, HashSet<int>>();

        foreach (var dependency in dependencies)
        {
            var child = nodeIdOfUri(dependency.ChildUri);
            var parent = nodeIdOfUri(dependency.ParentUri);

            // A self edge is dropped because a live device would count as its own redundant parent
            // and never fall.
            if (child is null || parent is null || parent == child)
            {
                continue;
            }

            if (!map.TryGetValue(child.Value, out var set))
            {
                // A set, so a repeated dependency adds its parent only once.
                set = map[child.Value] = [];
            }

            set.Add(parent.Value);
        }

        // Only children become keys, so a device that is only a parent never appears in
        // Unreachable or StillUp.
        return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyCollection<int>)kv.Value);
    }
}
