/*
 * Holds one device's place and state on the map canvas: identity fields are set once at creation,
 * while tier, position, collision flag, health, status text and reason can change afterwards.
 */
using Ixvitor.Core.Health;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>A device placed on the map canvas.</summary>
public sealed class CanvasNode
{
    public required int NodeId { get; init; }
    public required string Opid { get; init; }
    public required string Label { get; init; }
    public string? Ip { get; init; }
    public Tier Tier { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsColliding { get; set; }
    public DeviceHealth Health { get; set; }
    public string? StatusText { get; set; }
    public bool IsCandidate { get; init; }
    public string Reason { get; set; } = "";
}
