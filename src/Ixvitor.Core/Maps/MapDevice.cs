namespace Ixvitor.Core.Maps;

/// <summary>A device element on a map page, where it stands.</summary>
public sealed record MapDevice(string Opid, string? DisplayName, int X, int Y);
