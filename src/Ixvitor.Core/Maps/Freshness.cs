/*
 * Records compare a map with inventory. Missing holds nodes that should be added, Stale holds
 * devices that should be removed, and Tagged says whether the map has a tag. The two list counts
 * drive a one-line summary and a detail line whose parts are joined with middle dots.
 */
using Ixvitor.Core.Inventory;

namespace Ixvitor.Core.Maps;

public sealed record StaleDevice(string Opid, int? NodeId, string Name, string Reason);

public sealed record Freshness(
    IReadOnlyList<NetworkNode> Missing,
    IReadOnlyList<StaleDevice> Stale,
    bool Tagged)
{
    public int OutdatedCount => Missing.Count + Stale.Count;
    public bool UpToDate => OutdatedCount == 0;

    /// <summary>
    /// For example, one outdated item reads "1 outdated device", and three read "3 outdated
    /// devices".
    /// </summary>
    public string Text =>
        UpToDate
            ? "All up to date"
            : $"{OutdatedCount} outdated device{(OutdatedCount == 1 ? "" : "s")}";

    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (Missing.Count > 0)
            {
                parts.Add($"{Missing.Count} new matching its tag");
            }

            if (Stale.Count > 0)
            {
                parts.Add($"{Stale.Count} to remove");
            }

            // This part is added even when nothing is outdated, so "Nothing to add or remove."
            // appears only for a tagged map with empty lists.
            if (!Tagged)
            {
                parts.Add("not tagged, so new devices aren't looked for");
            }

            return parts.Count == 0 ? "Nothing to add or remove." : string.Join(" · ", parts);
        }
    }
}
