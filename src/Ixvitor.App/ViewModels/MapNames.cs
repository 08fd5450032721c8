using System;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Maps;

namespace Ixvitor.App.ViewModels;

public static class MapNames
{
    /// <summary>
    /// DisplayName, or the Opid when DisplayName is blank.
    /// </summary>
    public static string Fallback(MapDevice d) =>
        string.IsNullOrWhiteSpace(d.DisplayName) ? d.Opid : d.DisplayName;

    /// <summary>
    /// What the device is CALLED, from SolarWinds (Nodes.Caption), so a
    /// rename shows on the map too. Falls back to Fallback when the node
    /// is unknown.
    /// </summary>
    public static string For(MapDevice d,
        IReadOnlyDictionary<string, NetworkNode> byOpid) =>
        byOpid.TryGetValue(d.Opid, out var node) ? node.Caption : Fallback(d);

    /// <summary>
    /// A decoration shape at its position with what it says (its display
    /// name, else its type name), or null when its position can't be read.
    /// </summary>
    public static MapDecoration? Decoration(System.Text.Json.Nodes.JsonObject child)
    {
        // Only InvalidOperationException becomes null; any other exception reaches the caller.
        try
        {
            var (x, y) = MapData.GetPosition(child);
            var label = (string?)child["displayName"];
            // Only the part before the first dot is kept, with "Type" removed, so "TextType.Box"
            // shows as "Text"; a missing type shows as "Element".
            var kind = ((string?)child["type"] ?? "Element").Split('.')[0]
                .Replace("Type", "");
            // A blank or whitespace display name falls back to the type-derived label.
            return new MapDecoration(x, y,
                string.IsNullOrWhiteSpace(label) ? kind : label);
        }
        catch (InvalidOperationException)
        {
            // MapData does not know this child type: not an element shape.
            return null;
        }
    }
}
