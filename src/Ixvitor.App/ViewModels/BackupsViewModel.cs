/*
 * Lists the saved backups of one map from the session's backup folder and restores the selected
 * one through MapBackups. Refresh reloads the list and selects its first entry. RestoreAsync runs
 * only while CanRestore holds. It reports success, or the error text, then reloads the list to
 * include the file holding the map as it was, and raises Restored so open views reload.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.App.Services;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;

namespace Ixvitor.App.ViewModels;

/// <summary>One map's backups, and putting one of them back.</summary>
public sealed partial class BackupsViewModel(Session session, MapSummary map, string? rightsNote) : ObservableObject
{
    public MapSummary Map { get; } = map;

    public ObservableCollection<MapBackup> Backups { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    private MapBackup? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    private bool _isBusy;

    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _done;

    /// <summary>Why this account can't restore, shown in place of the button's effect.</summary>
    public string? RightsNote { get; } = rightsNote;

    /// <summary>
    /// All three must hold: a selection, no restore running, and no rights note. Selected and
    /// IsBusy notify this property, and RightsNote is fixed at construction.
    /// </summary>
    public bool CanRestore => Selected is not null && !IsBusy && RightsNote is null;

    /// <summary>Raised after a restore, so an open editor reloads the map.</summary>
    public event Action? Restored;

    public void Refresh()
    {
        Backups.Clear();
        foreach (var b in MapBackups.List(session.Maps.BackupFolder, Map.ProjectId)) Backups.Add(b);
        Selected = Backups.FirstOrDefault();
    }

    public async Task RestoreAsync()
    {
        if (Selected is not { } backup || !CanRestore) return;
        IsBusy = true;
        Error = null;
        Done = null;
        try
        {
            var safety = await MapBackups.RestoreAsync(session.Client, session.Maps, Map, backup);
            Done = $"Restored the backup from {backup.Taken:g}. The map as it was is saved in {Path.GetFileName(safety)}.";
            Refresh();
            Restored?.Invoke();
        }
        catch (Exception ex) when (ex is SwisRequestException or SwisConnectionException or MapNotFoundException
                                   or InvalidDataException or JsonException or IOException)
        {
            Error = "Couldn't restore: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
