using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Health;

namespace Ixvitor.App.ViewModels;

/// <summary>One linked device in the Import tab's "LINKED DEVICES" table.</summary>
public sealed record LinkedDeviceRow(
    string Name, string Origin, StatusInfo Status, bool OnThisMap,
    ExistingDependency Dependency)
{
    /// <summary>The status glyph ("✓"/"✕"/…).</summary>
    public string StatusText => Status?.Text ?? "";

    /// <summary>Whether the UI may offer removing this row.</summary>
    public bool CanRemove { get; init; }
}
