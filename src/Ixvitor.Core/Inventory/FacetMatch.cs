using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using System.Text.Json;

namespace Ixvitor.Core.Inventory;


public sealed record FacetMatch(string Facet, string Value)
{
    public override string ToString() => Facet + " " + Value;
}

/// <summary>
/// The device filter — whether a device shows up in the editor at all, and can be added to it.
/// <br/>Match one key tag per point, like many APs of one model
/// <br/>Or specify many points, like all Dell or all APs.
/// </summary>
public sealed class DeviceFilter
{
    public IReadOnlyList<FacetMatch> Criteria { get; }

    public DeviceFilter(IEnumerable<FacetMatch> criteria)
    {
        // Duplicates are dropped ignoring case, and the first spelling is kept, so
        // ("Vendor","Dell") and ("vendor","DELL") leave one criterion.
        Criteria = criteria.DistinctBy(c => (c.Facet.ToUpperInvariant(), c.Value.ToUpperInvariant())).ToList();
    }

    /// <summary>
    /// No criteria at all; an empty filter matches no device.
    /// </summary>
    public bool IsEmpty => Criteria.Count == 0;

    /// <summary>
    /// This is true for an empty filter.
    /// </summary>
    public bool CanTag => Criteria.All(c => Facets.CanTag(c.Facet));

    public bool Matches(int nodeId, NetworkFacts facts)
    {
        // Without this check, All over no groups would return true and an empty filter would match
        // every device.
        if (IsEmpty) return false;
        // OR within a facet, AND across facets.
        return Criteria.GroupBy(c => c.Facet, StringComparer.OrdinalIgnoreCase)
            .All(g => g.Any(c => facts.Has(g.Key, nodeId, c.Value)));
    }

    /// <summary>
    /// Vendor Dell, Vendor HP and Role AP read "Vendor Dell or HP · Role AP".
    /// </summary>
    public string Text => string.Join(" · ", Criteria.GroupBy(c => c.Facet, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.Key + " " + string.Join(" or ", g.Select(c => c.Value))));

    public static DeviceFilter None { get; } = new([]);
    public override string ToString() => IsEmpty ? "No filter" : Text;
}
