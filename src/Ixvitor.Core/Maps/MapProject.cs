/*
 * Holds one map project as loaded: its ids, the raw JSON text beside the parsed Data and optional
 * Graph, and two values read from them.
 */
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Maps;

public sealed class MapProject
{
    public required string ProjectId { get; init; }
    public required string DisplayName { get; init; }
    public required string Uri { get; init; }
    public JsonNode? CommitId { get; init; }
    public int EntityCount { get; init; }
    public required string RawData { get; init; }
    public string? RawGraph { get; init; }
    public required JsonObject Data { get; init; }
    public JsonObject? Graph { get; init; }

    /// <summary>
    /// Null when Data has no "version" key; GetValue throws if that value isn't a JSON string.
    /// </summary>
    public string? Version => Data["version"]?.GetValue<string>();
    /// <summary>
    /// Rendered as JSON text, so a string id keeps its quotes; a missing id reads "(none)".
    /// </summary>
    public string CommitIdText => CommitId?.ToJsonString() ?? "(none)";
}
