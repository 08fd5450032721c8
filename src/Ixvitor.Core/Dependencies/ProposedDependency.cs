using Ixvitor.Core.Inventory;

namespace Ixvitor.Core.Dependencies;

/// <summary>
/// A dependency Ixvitor would create. Parent/child follow the map direction (draw-from → drawn-to);
/// <see cref="Name"/> is "parent -> child" by the nodes' short names.
/// </summary>
public sealed record ProposedDependency(NetworkNode Parent, NetworkNode Child, string Reason)
{
    /// <summary>
    /// Built only from short names, so two node pairs with the same short names share one Name.
    /// </summary>
    public string Name => $"{Parent.ShortName} -> {Child.ShortName}";
}
