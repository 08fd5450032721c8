using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Health;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>One row of the maps list.</summary>
public sealed partial class MapRow : ObservableObject
{
    /// <summary>
    /// A new row shows "Checking…" with an empty tag and no opids until a check fills them in.
    /// </summary>
    public MapRow(MapSummary map)
    {
        Map = map;
        _freshnessText = "Checking…";
        _freshnessKind = StatusKind.Muted;
        _tag = MapTag.Empty;
        // Starts as an empty set so the unmapped count can union every row's opids even before the
        // row was read.
        DeviceOpids = new HashSet<string>();
    }

    public MapSummary Map { get; }
    public string DisplayName => Map.DisplayName;

    /// <summary>Who owns it, or "unknown" when no owner is recorded.</summary>
    public string OwnerText => "Owner: " + (string.IsNullOrWhiteSpace(Map.Owner) ? "unknown" : Map.Owner);

    /// <summary>A device missing from the map.</summary>
    public sealed record UnmappedDevice(
        string Name,
        string Address,
        string Type,
        Tier   Tier);
    
    public Freshness? Freshness { get; private set; }
    
    /// <summary>The opids of the devices on this map.</summary>
    public IReadOnlySet<string> DeviceOpids { get; set; }

    /// <summary>What an update would do: how many devices it adds and how many it removes.</summary>
    public string UpdateText =>
        Freshness is { } f
            ? string.Join(", ", new[]
              {
                  f.Missing.Count > 0 ? $"{f.Missing.Count} new" : null,
                  f.Stale.Count > 0 ? $"{f.Stale.Count} to remove" : null,
              }.OfType<string>())
            : "";

    // Filled after each check.
    public void SetFreshness(Freshness? f)
    {
        Freshness      = f;
        FreshnessText   = f?.Text ?? "Couldn't check";
        // No result is muted, up to date is good, and anything else is a warning.
        FreshnessKind   = f is null ? StatusKind.Muted : f.UpToDate ? StatusKind.Good : StatusKind.Warning;
        FreshnessDetail = f?.Detail;
        // UpdateText is computed from Freshness, not generated, so its change has to be raised
        // here by hand.
        OnPropertyChanged(nameof(UpdateText));
    }

    [ObservableProperty] private string _freshnessText;
    [ObservableProperty] private StatusKind _freshnessKind;
    [ObservableProperty] private string? _freshnessDetail;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TagText))]
    private MapTag _tag;

    public string TagText => Tag.Text;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StampText))]
    private string? _stamp;

    /// <summary>
    /// Stamp is null until a map description carries one.
    /// </summary>
    public string StampText => Stamp is not null ? "Last updated by Ixvitor " + Stamp : "Not changed by Ixvitor yet";
}
