using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Health;

namespace Ixvitor.App.ViewModels;

/// <summary>One device at the other end of a dependency, in the node panel's lists of parents and children.</summary>
public sealed record LinkedDeviceRow(
    string Name, string Origin, StatusInfo Status, bool OnThisMap,
    ExistingDependency Dependency)
{
    /// <summary>The status glyph ("✓"/"✕"/…).</summary>
    public string StatusText => Status?.Text ?? "";

    /// <summary>Whether the UI may offer removing this row.</summary>
    public bool CanRemove { get; init; }
}
