namespace Ixvitor.App.ViewModels;

/// <summary>One row of the device grid.</summary>
public sealed record MapDeviceRow(string Name, string Opid, int X, int Y);
