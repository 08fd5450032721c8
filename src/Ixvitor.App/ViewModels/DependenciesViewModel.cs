/*
 * Loads the device inventory and its tier assignments, asks the planner for parent/child
 * dependencies from a chosen root, and shows them as selectable rows that can be created in
 * SolarWinds. It can also remove Ixvitor-created dependencies and switch one device between
 * automatic and manual. LoadAsync fills the shared state (_inventory, _tiers, _existing) that
 * Replan and SwitchModeAsync read, so it must run first; until then Replan leaves Rows empty and
 * SwitchModeAsync returns early. Each write ends by calling LoadAsync again, and because the
 * reload clears Error and Result, it saves them first and puts them back afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Dependencies;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// A proposed dependency as a selectable row.
/// </summary>
public sealed partial class DependencyRow(
    ProposedDependency dep,
    bool exists,
    DependencyMode childMode)
    : ObservableObject
{
    public ProposedDependency Dependency { get; } = dep;
    public string Parent => Dependency.Parent.Caption;
    public string Child => Dependency.Child.Caption;
    public bool Exists { get; } = exists;

    /// <summary>Whether the child is on automatic or manual dependencies today.</summary>
    public DependencyMode ChildMode { get; } = childMode;

    /// <summary>
    /// Drives the mode texts, CanCreate, Reason and the selection guard below.
    /// </summary>
    public bool ChildIsManual => ChildMode == DependencyMode.Manual;
    public string ModeText => ChildIsManual ? "Manual" : "Automatic";
    public string SwitchText => ChildIsManual ? "Make automatic" : "Make manual";

    /// <summary>Only a new dependency for a device on automatic can be created.</summary>
    public bool CanCreate => !Exists && !ChildIsManual;

    /// <summary>
    /// Exists is checked first, so an existing dependency under a manual child reads "Already
    /// exists"; the planner's own reason shows only for new pairs under an automatic child.
    /// </summary>
    public string Reason => Exists
        ? "Already exists"
        : ChildIsManual
            ? "Left alone: this device is on manual"
            : Dependency.Reason;

    /// <summary>
    /// The starting selection matches CanCreate at construction: new and Automatic gives true,
    /// while new and Manual, or already existing, gives false.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = !exists && childMode == DependencyMode.Automatic;

    /// <summary>
    /// Runs after the generated setter has stored the value; the nested set to false passes this
    /// guard, so the refusal ends after one re-entry.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // A device on manual must never be overwritten by a plan: refuse the value.
        if (value && !CanCreate) IsSelected = false;
    }
}

public sealed partial class DependenciesViewModel : ObservableObject
{
    /// <summary>
    /// Tag for log entries written by this view model.
    /// </summary>
    private const string Source = "Dependencies";
    private readonly AppState _state;
    private NetworkInventory? _inventory;
    private IReadOnlyDictionary<int, TierAssignment>? _tiers;
    /// <summary>
    /// Empty until the first load, so the counts in ManualParentsOf and the lookups in Replan work
    /// with no data.
    /// </summary>
    private IReadOnlyList<ExistingDependency> _existing = [];

    public DependenciesViewModel(AppState state) => _state = state;

    /// <summary>Every device with a neighbour, root candidates.</summary>
    public ObservableCollection<NetworkNode> Roots { get; } = [];
    public ObservableCollection<DependencyRow> Rows { get; } = [];

    [ObservableProperty] private NetworkNode? _root;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _result;
    [ObservableProperty] private string _scopeText = "";
    [ObservableProperty] private string _existingText = "";

    /// <summary>True when SolarWinds already holds automatic dependencies.</summary>
    [ObservableProperty] private bool _autoManagedWarning;

    /// <summary>Dependencies Ixvitor created itself; the only ones it may delete.</summary>
    [ObservableProperty] private int _ownCount;

    /// <summary>False when the account cannot change dependencies.</summary>
    public bool CanChange => !_state.Rights.DependenciesBlocked;
    public string RightsNote => _state.Rights.DependenciesNote;

    /// <summary>Tells the view that the account's rights have loaded.</summary>
    public void RightsLoaded()
    {
        // CanChange and RightsNote are read from _state.Rights and raise no change of their own,
        // so the view picks up new rights only when these are raised here.
        OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(RightsNote));
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        Error = null;
        Result = null;
        try
        {
            // Plan over the same devices, networks and roles as the map, not
            // the whole SolarWinds, when a build is on the screen.
            var built = _state.LastBuildInventory;
            var builtTiers = _state.LastBuildTiers;
            // Both must be present; if either is missing, the whole inventory is loaded and
            // classified again.
            if (built is not null && builtTiers is not null)
            {
                _inventory = built;
                _tiers = builtTiers;
                ScopeText = $"Using the {built.Nodes.Count} devices from your last build.";
            }
            else
            {
                _inventory = await _state.InventoryAsync();
                _tiers = await _state.ClassifyAsync(_inventory);
                ScopeText = $"Using all {_inventory.Nodes.Count} monitored devices. Build a map first to limit this to chosen networks.";
            }

            _existing = await DependencyPlanner.ExistingAsync(_state.Session.Client);
            var automatic = _existing.Count(e => e.AutoManaged);
            OwnCount = _existing.Count(e => e.CreatedByIxvitor);
            // Counted by distinct child URI, ignoring case, so a device with three hand-picked
            // parents counts as one manual device.
            var manualDevices = _existing.Where(e => e.IsManual)
                .Select(e => e.ChildUri).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            ExistingText = $"SolarWinds has {_existing.Count} dependencies: {automatic} automatic, "
                         + $"{OwnCount} created by Ixvitor. {manualDevices} device(s) are on "
                         + "manual (hand-picked parents) and are left alone.";
            AutoManagedWarning = automatic > 0;

            var chosen = Root?.NodeId;   // clearing the ComboBox's items sets Root to null
            Roots.Clear();
            // Only devices with at least one neighbour are offered as roots.
            foreach (var n in _inventory.Nodes.Where(n => _inventory.Degree(n.NodeId) > 0))
                Roots.Add(n);

            var pollers = await DependencyPlanner.PollerIpsAsync(_state.Session.Client);
            var def = DependencyPlanner.DefaultRoot(_inventory, _tiers, pollers);
            Root = Roots.FirstOrDefault(r => r.NodeId == (chosen ?? def?.NodeId));   // a reload after a write keeps the chosen root
            // Needed even after Root was set: if Root stays null, OnRootChanged does not fire, and
            // the rows must still be rebuilt against the fresh _existing.
            Replan();
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException)
        {
            Error = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnRootChanged(NetworkNode? value) => Replan();

    private void Replan()
    {
        Rows.Clear();
        if (_inventory is null || _tiers is null || Root is null) return;

        // Pairs are matched by exact (parent, child) URI strings.
        var existing = _existing.Select(e => (e.ParentUri, e.ChildUri)).ToHashSet();
        foreach (var d in DependencyPlanner.Plan(_inventory, _tiers, Root.NodeId))
        {
            // A planned pair that lacks either URI cannot be looked up, so it counts as new.
            bool exists = d.Parent.Uri is not null && d.Child.Uri is not null
                && existing.Contains((d.Parent.Uri, d.Child.Uri));
            // A child with no URI is treated as automatic, so its row stays creatable.
            var childMode = d.Child.Uri is null
                ? DependencyMode.Automatic
                : DeviceDependencies.ModeOf(d.Child.Uri, _existing);
            Rows.Add(new DependencyRow(d, exists, childMode));
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Skips rows that cannot be created, which OnIsSelectedChanged would refuse anyway.
        foreach (var r in Rows.Where(r => r.CanCreate)) r.IsSelected = true;
    }

    /// <summary>How many manual parents this would replace, shown before switching.</summary>
    public int ManualParentsOf(DependencyRow row) => _existing.Count(e => e.IsManual
        && string.Equals(e.ChildUri, row.Dependency.Child.Uri, StringComparison.OrdinalIgnoreCase));

    /// <summary>Flips one device between automatic and manual dependencies.</summary>
    public async Task SwitchModeAsync(DependencyRow row)
    {
        // Does nothing before the first successful load.
        if (_inventory is null || _tiers is null) return;
        // Shows the rights note as the error without calling SolarWinds.
        if (!CanChange) { Error = RightsNote; return; }

        IsBusy = true;
        Error = null;
        string? message = null;
        try
        {
            var child = row.Dependency.Child;
            // The row's mode, fixed at the last load, picks the direction: manual goes to
            // automatic and automatic goes to manual.
            if (row.ChildIsManual)
            {
                var (removed, added) = await DeviceDependencies.MakeAutomaticAsync(
                    _state.Session.Client, child, _inventory, _tiers);
                message = $"{child.Caption} is on automatic: {removed} hand-picked "
                        + $"removed, {added} created.";
            }
            else
            {
                int kept = await DeviceDependencies.MakeManualAsync(
                    _state.Session.Client, child);
                // With 0 kept, the device has no parents yet, so the message points to picking
                // them by hand in the map window.
                message = kept > 0
                    ? $"{child.Caption} is on manual: its {kept} dependency(ies) are kept "
                      + "and Ixvitor won't change them."
                    : $"{child.Caption} has no dependencies to keep yet. Open it in the map "
                      + "window to pick its parents by hand.";
            }
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException or InvalidOperationException)
        {
            Error = e.Message;
            AppLog.Instance.Error(Source, e.Message);
        }
        finally
        {
            IsBusy = false;
        }
        // LoadAsync clears Error, so it is saved first; error ?? Error keeps this write's error
        // and falls back to any error from the reload. The message is set last for the same
        // reason.
        var error = Error;
        await LoadAsync();
        Error = error ?? Error;
        Result = message;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var r in Rows) r.IsSelected = false;
    }

    /// <summary>
    /// Counts only rows that are both selected and creatable.
    /// </summary>
    public int SelectedCount => Rows.Count(r => r.IsSelected && r.CanCreate);

    public async Task CreateSelectedAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // The current _existing list goes to the planner along with the chosen new pairs.
            int n = await DependencyPlanner.CreateAsync(_state.Session.Client,
                Rows.Where(r => r.IsSelected && r.CanCreate).Select(r => r.Dependency),
                _existing);
            // For example, n = 1 gives "Created 1 dependency." and n = 3 gives "Created 3
            // dependencies."
            Result = $"Created {n} {(n == 1 ? "dependency" : "dependencies")}.";
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException)
        {
            Error = e.Message;
            AppLog.Instance.Error(Source, e.Message);
        }
        finally
        {
            IsBusy = false;
        }
        // Result and Error are saved across the reload, which clears them.
        var result = Result;
        var error = Error;
        await LoadAsync();
        Error = error ?? Error;
        Result = result;
    }

    public async Task DeleteOwnAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // Works from the list read at the last load, not from a fresh query.
            int n = await DependencyPlanner.DeleteOwnAsync(_state.Session.Client, _existing);
            Result = $"Removed {n} Ixvitor-created {(n == 1 ? "dependency" : "dependencies")}.";
        }
        catch (Exception e) when (e is SwisConnectionException or SwisRequestException)
        {
            Error = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
        var result = Result;
        var error = Error;
        await LoadAsync();
        Error = error ?? Error;
        Result = result;
    }
}
