using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// One checkbox under a facet, with the number of devices it already marks.
/// </summary>
public sealed partial class FacetChoice(
    FacetGroup group, string value, string label, int count) : ObservableObject
{
    public FacetGroup Group { get; } = group;
    public string Value { get; } = value;
    public string Label { get; } = label;
    public int Count { get; } = count;

    [ObservableProperty] private bool _isChecked;

    public override string ToString() => $"{Group.Name} {Label}, {Count}";

    /// <summary>
    /// Every tick change reaches the owner, which recomputes the whole filter unless it is muted.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => Group.Owner.OnChoiceChanged();
}

/// <summary>
/// One collapsible facet: a header over its checkboxes.
/// </summary>
public sealed partial class FacetGroup(MapFilterViewModel owner, string name)
    : ObservableObject
{
    public MapFilterViewModel Owner { get; } = owner;
    public string Name { get; } = name;
    public ObservableCollection<FacetChoice> Choices { get; } = [];

    [ObservableProperty] private bool _isExpanded;

    public int CheckedCount => Choices.Count(c => c.IsChecked);

    public string Header => CheckedCount > 0
        ? $"{Name}  ·  {CheckedCount} picked"
        : $"{Name}  ({Choices.Count})";

    /// <summary>CheckedCount and Header are derived, not properties with a setter.</summary>
    public void Refresh()
    {
        // Both values derive from the choices' ticks, so a change must be announced by hand after
        // any tick moves.
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(Header));
    }

    public override string ToString() => Header;
}

/// <summary>
/// Filtering a map by what its devices report: checkboxes per facet, not
/// free text, so values can't be mistyped and counts show up front.
/// </summary>
public sealed partial class MapFilterViewModel : ObservableObject
{
    private const string Source = "Filters";

    /// <summary>
    /// Optionally widens the facts before choices and matches are worked out.
    /// </summary>
    public Func<NetworkFacts, NetworkFacts>? Extend { get; set; }

    /// <summary>
    /// Fired after every recompute, so the map knows to fade what no
    /// longer matches: it is the one that has the elements.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Until a scope is supplied it is empty, so no choices are offered and nothing matches.
    /// </summary>
    public Func<IReadOnlyCollection<int>> Scope { get; set; } = () => [];
    public NetworkFacts Facts { get; private set; } = NetworkFacts.Empty;

    public ObservableCollection<FacetGroup> Groups { get; } = [];
    public ObservableCollection<FactSource> Sources { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTag))]
    private DeviceFilter _current = DeviceFilter.None;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTag))]
    private string? _tagBlockedBy;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _summary = "Pick values to filter by.";

    /// <summary>
    /// Whether the devices the filter does not match are hidden; changing
    /// it tells the map to redraw.
    /// </summary>
    [ObservableProperty] private bool _hideOthers;

    /// <summary>
    /// Read each device's configuration as well. Changing it re-reads
    /// an already loaded fleet.
    /// </summary>
    [ObservableProperty] private bool _useConfigs = true;

    /// <summary>
    /// Whether the map draws routing adjacencies; changing it tells the
    /// map to redraw.
    /// </summary>
    [ObservableProperty] private bool _showAdjacencies;
    [ObservableProperty] private bool _hasAdjacencies;

    /// <summary>
    /// Who tags the map with a filter. Null where the map has nothing to tag.
    /// </summary>
    public Func<DeviceFilter, Task>? TagAction
    {
        get;
        set
        {
            field = value;
            // OffersTag and CanTag derive from TagAction and have no generated notification.
            OnPropertyChanged(nameof(OffersTag));
            OnPropertyChanged(nameof(CanTag));
        }
    }

    public bool OffersTag => TagAction is not null;

    /// <summary>
    /// Null while no filter is set, so "0 match" never reads as "filtered
    /// out" somewhere that simply has nothing to say.
    /// </summary>
    public IReadOnlySet<int>? Matches { get; private set; }

    public bool IsActive => !Current.IsEmpty;

    /// <summary>
    /// The button offers only filters that hold still.
    /// </summary>
    public bool CanTag => TagAction is not null && TagBlockedBy is null
        && !Current.IsEmpty && Current.CanTag;

    public string TagNote => TagBlockedBy ?? (
        !Current.IsEmpty && !Current.CanTag
            ? "Status, tier and adjacency state change too often to define a map; untick them to tag."
            : "The map's \"Keep this map current\" box then offers every new device that matches.");

    /// <summary>
    /// First use reads the fleet once, and later openings reuse what was read.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        // A load in flight rebuilds when it ends. An already loaded fleet is rebuilt because Scope
        // and Extend are read afresh each time.
        if (IsLoaded || IsLoading)
        {
            if (IsLoaded)
            {
                Rebuild();
            }
            return;
        }
        if (Loader is null)
        {
            Summary = "Filters work on devices from SolarWinds: build or open a layout first.";
            return;
        }
        await ReloadAsync();
    }

    /// <summary>Supplied by the workspace: the fleet read once, then reused.</summary>
    public Func<IReadOnlyCollection<int>, bool, Task<NetworkFacts>>? Loader { get; set; }

    /// <summary>
    /// Offer only the facets a map can be tagged with.
    /// </summary>
    public bool TaggableOnly { get; init; }

    [RelayCommand]
    public async Task ReloadAsync()
    {
        if (Loader is null || IsLoading)
        {
            return;
        }
            IsLoading = true;
            Error = null;
            // Captured before the await so that a toggle of UseConfigs during the read is caught
            // at the end and read again. The OnUseConfigsChanged call made meanwhile returns at
            // once because IsLoading is set.
            bool configs = UseConfigs;
        try
        {
                // Facts is replaced only when the read succeeds. On failure the previous facts,
                // sources and IsLoaded stay as they were.
                Facts = await Loader(Scope(), configs);
                IsLoaded = true;
                Sources.Clear();
                foreach (var s in Facts.Sources)
                {
                    Sources.Add(s);
                }
                Rebuild();
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException)
        {
            Error = "Couldn't read the filter values (" + e.Message + ").";
            AppLog.Instance.Warning(Source, Error);
        }
        finally
        {
                IsLoading = false;
        }
        if (configs != UseConfigs) await ReloadAsync();   // toggled while reading: read again with the new setting
    }

    /// <summary>
    /// Rebuilds the checkbox lists from what actually occurs: a value is
    /// offered only when somebody has it.
    /// </summary>
    public void Rebuild()
    {
        var facts = Extend is null ? Facts : Extend(Facts);
        var scope = Scope();
        // Ticks carry over by facet and value. A ticked value that no longer occurs gets no
        // checkbox, so Apply drops it from Current.
        var ticked = Current.Criteria.ToHashSet();
        // Groups are recreated, so the open folds are remembered by facet name and restored on the
        // new groups.
        var open = Groups.Where(g => g.IsExpanded).Select(g => g.Name).ToHashSet();

        // Each new choice's IsChecked initializer fires OnChoiceChanged while Groups is half
        // built; the flag mutes that, and the single Apply at the end recomputes once.
        _quiet = true;
        Groups.Clear();
        foreach (var facet in facts.Present)
        {
            if (TaggableOnly && !Facets.CanTag(facet))
            {
                continue;
            }
            var choices = facts.Choices(facet, scope);
            if (choices.Count == 0)
            {
                continue;
            }
            var group = new FacetGroup(this, facet) { IsExpanded = open.Contains(facet) };
            foreach (var (value, count) in choices)
            {
                group.Choices.Add(new FacetChoice(group, value, facts.Label(facet, value), count)
                {
                    IsChecked = ticked.Contains(new FacetMatch(facet, value))
                });
            }
            group.Refresh();
            Groups.Add(group);
        }
        _quiet = false;
        // Reads the unextended Facts: adjacencies come from the loader and from UpdateLive.
        HasAdjacencies = Facts.Adjacencies.Count > 0;
        Apply(facts);
    }

    /// <summary>Every checkbox goes through here.</summary>
    internal void OnChoiceChanged()
    {
        if (_quiet)
        {
            return;
        }
        foreach (var g in Groups)
        {
            g.Refresh();
        }
        Apply(Extend is null ? Facts : Extend(Facts));
    }

    private void Apply(NetworkFacts facts)
    {
        Current = new DeviceFilter(
            from g in Groups from c in g.Choices where c.IsChecked
            select new FacetMatch(g.Name, c.Value));

        var scope = Scope();
        // Null rather than empty when nothing is ticked, so IsFilteredOut is false for every node.
        Matches = Current.IsEmpty ? null : scope.Where(id => Current.Matches(id, facts)).ToHashSet();

        Summary = Current.IsEmpty
            ? (Groups.Count == 0 && IsLoaded
                ? "Nothing to filter by was found for these devices."
                : "Pick values to filter by.")
            : $"{Matches!.Count} of {scope.Count} devices match: {Current.Text}";
        Changed?.Invoke();
    }

    /// <summary>
    /// Fresher adjacency and VRF figures: the lists are rebuilt only when
    /// those facets' choices change, otherwise the matches are recomputed.
    /// </summary>
    public void UpdateLive(IReadOnlyList<Adjacency> adjacencies,
        IReadOnlyDictionary<int, IReadOnlySet<string>> vrfsDown)
    {
        // A key of the two live facets' choices with their node counts, for example "Routing
        // adjacencies:a=2|VRF down:". A changed count changes the key too, so it also triggers a
        // rebuild.
        string Shape(NetworkFacts f) => string.Join("|", new[]
        {
            "Routing adjacencies", "VRF down"
        }.Select(facet => facet + ":" + string.Join(',',
            f.Choices(facet, Scope()).Select(c => $"{c.Value}={c.Nodes}"))));

        if (!IsLoaded)
        {
            return;
        }
        var before = Shape(Facts);
        Facts = Facts.WithLive(adjacencies, vrfsDown);
        HasAdjacencies = Facts.Adjacencies.Count > 0;
        if (Shape(Facts) != before)
        {
            Rebuild();   // a facet or choice appeared: the lists must follow
            return;
        }
        Apply(Extend is null ? Facts : Extend(Facts));
    }

    /// <summary>
    /// Recomputes the matches of a filter on status or tier, whose facts
    /// change in the background.
    /// </summary>
    public void RefreshLive()
    {
        // Apply here needs Extend(Facts), so nothing is recomputed without Extend.
        if (!IsLoaded || Extend is null)
        {
            return;
        }
        // Only status and tier criteria depend on facts that change in the background. Any other
        // filter would match the same devices again.
        if (!Current.Criteria.Any(c => c.Facet is "Status" or "Tier"))
        {
            return;
        }
        Apply(Extend(Facts));
    }

    public void Select(DeviceFilter filter)
    {
        // Every tick is set under the flag, then all headers are refreshed and Apply runs once
        // instead of once per checkbox.
        _quiet = true;
        var wanted = filter.Criteria.ToHashSet();
        foreach (var g in Groups)
        {
            foreach (var c in g.Choices)
            {
                c.IsChecked = wanted.Contains(new FacetMatch(g.Name, c.Value));
            }
        }
        _quiet = false;
        foreach (var g in Groups)
        {
            g.Refresh();
            if (g.CheckedCount > 0)
            {
                g.IsExpanded = true;   // picked values never hide inside a fold
            }
        }
        Apply(Extend is null ? Facts : Extend(Facts));
    }

    [RelayCommand]
    public void Clear() => Select(DeviceFilter.None);

    [RelayCommand]
    private async Task Tag()
    {
        // The command can still be invoked when CanTag is false, so both conditions are checked
        // again.
        if (!CanTag || TagAction is null)
        {
            return;
        }
        await TagAction(Current);
    }

    public bool IsFilteredOut(int nodeId) => Matches is { } m && !m.Contains(nodeId);

    partial void OnTagBlockedByChanged(string? value) => OnPropertyChanged(nameof(TagNote));

    partial void OnCurrentChanged(DeviceFilter value)
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(TagNote));
    }

    partial void OnHideOthersChanged(bool value) => Changed?.Invoke();

    partial void OnShowAdjacenciesChanged(bool value) => Changed?.Invoke();

    partial void OnUseConfigsChanged(bool value)
    {
        if (IsLoaded)
        {
            // Not awaited. SWIS errors are caught inside, and a read already running re-reads by
            // itself when it ends.
            _ = ReloadAsync();
        }
    }

    /// <summary>
    /// Set while ticks are set programmatically, so OnChoiceChanged does
    /// not recompute after every one.
    /// </summary>
    private bool _quiet;
}
