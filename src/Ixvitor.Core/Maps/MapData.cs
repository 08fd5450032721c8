/*
 * Reads and edits a map page's JSON in place. Children are filtered to device elements by their
 * type string and looked up by id. Positions are read and written at
 * elementStencil.transform.position on the element. Devices turns each device element into a
 * MapDevice snapshot.
 */
using System.Text.Json.Nodes;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Maps;

// The document behind one map page: children[] is every element on the page, and a
// device's position sits on its element. Children stay JsonObject rather than gaining
// a client type.
public static class MapData
{
    public const string DeviceType = "NodeType.default";
    public const int GridSize = 32;

    /// <summary>
    /// A missing or non-array children value gives an empty sequence, and entries that are not
    /// objects are skipped.
    /// </summary>
    public static IEnumerable<JsonObject> Children(JsonObject data) =>
        data["children"] as JsonArray is { } a
            ? a.OfType<JsonObject>()
            : [];

    public static IEnumerable<JsonObject> DeviceChildren(JsonObject data) =>
        Children(data).Where(c => (string?)c["type"] == DeviceType);

    /// <summary>
    /// Matches on id across every element type, not only devices, and returns null when no element
    /// matches.
    /// </summary>
    public static JsonObject? FindChild(JsonObject data, string opid) =>
        Children(data).FirstOrDefault(c => (string?)c["id"] == opid);

    public static (int X, int Y) GetPosition(JsonObject child)
    {
        var p = Position(child);
        return (ToInt(p["x"]), ToInt(p["y"]));
    }

    public static void SetPosition(JsonObject child, int x, int y)
    {
        var p = Position(child);
        p["x"] = x;
        p["y"] = y;
    }

    public static IReadOnlyList<MapDevice> Devices(JsonObject data) =>
        DeviceChildren(data)
            .Select(c =>
            {
                var (x, y) = GetPosition(c);
                // An element without an id is shown as "?".
                return new MapDevice((string?)c["id"] ?? "?", (string?)c["displayName"], x, y);
            })
            .ToList();

    /// <summary>
    /// Devices throws if any single device element lacks this position object.
    /// </summary>
    private static JsonObject Position(JsonObject child) =>
        child["elementStencil"]?["transform"]?["position"] as JsonObject
        ?? throw new InvalidOperationException($"Map element {(string?)child["id"]} has no position.");

    /// <summary>
    /// An absent or unreadable coordinate reaches Json.Int with 0 as its fallback.
    /// </summary>
    private static int ToInt(JsonNode? node) => Json.Int(node, 0);
}
