using Ixvitor.Core.Inventory;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.Services;

/// <summary>
/// Demo mode switches.
/// </summary>
public static class DemoMode
{
    /// <summary>Whether the demo tour is running.</summary>
    public static bool Tour => DemoTour.Active;

    /// <summary>When true, a valid license is required.</summary>
    public static bool RequireLicense { get; set; }
}
