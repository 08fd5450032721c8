using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>A subnet found among the monitored devices, ticked to build from it.</summary>
public sealed partial class SubnetChoice(IPNetwork network, int devices) : ObservableObject
{
    public IPNetwork Network { get; } = network;
    public int Devices { get; } = devices;

    [ObservableProperty] private bool _isChecked;

    public string Text => $"{Network} ({Devices} device{(Devices == 1 ? "" : "s")})";
}

/// <summary>A device on the Review step, with the tier it was given and why; changing the tier calls back.</summary>
public sealed partial class TierRow(NetworkNode node, TierAssignment assignment, Action<TierRow> onTierChanged) : ObservableObject
{
    public NetworkNode Node { get; } = node;

    /// <summary>
    /// The initializer sets the field directly, so building a row never calls back; only later
    /// changes do.
    /// </summary>
    [ObservableProperty] private Tier _tier = assignment.Tier;
    [ObservableProperty] private string _reason = assignment.Reason;

    /// <summary>
    /// Enum declaration order, which is also the order the picker lists.
    /// </summary>
    public static IReadOnlyList<Tier> Tiers { get; } = Enum.GetValues<Tier>();

    partial void OnTierChanged(Tier value) => onTierChanged(this);
}

/// <summary>A device found beyond the selection, offered for adding.</summary>
public sealed partial class ExtraRow(ExtraDevice extra) : ObservableObject
{
    public ExtraDevice Extra { get; } = extra;
    public bool CanAdd => Extra.CanAdd;

    [ObservableProperty] private bool _isChecked;

    public string Name => Extra.Name;
    /// <summary>
    /// A device without an address shows an empty cell.
    /// </summary>
    public string Address => Extra.Address ?? "";
    public string Kind => Extra.Kind.ToString();
    public string Reason => Extra.Reason;
}
