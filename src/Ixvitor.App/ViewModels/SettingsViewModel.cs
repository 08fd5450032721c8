using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.App.Services;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.ViewModels;

/// <summary>
/// What Ixvitor does when you start it. Applies from the next start, and says so.
///
/// When you're already in the thing it says you should be in — the demo, or with your
/// SolarWinds — that one is ticked, and ticking it here offers "Switch now", which is that same
/// choice made now instead of next time. Switching restarts, because the demo and a real
/// connection are two different things to be rather than one thing pretending to be the other.
///
/// Updates from here too: looking for a new version and installing it, and whether Ixvitor
/// should keep looking.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly Session _session;
    private readonly Action _restart;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartInFull), nameof(CanSwitchNow), nameof(SwitchNowText), nameof(SwitchNowNote))]
    private bool _startInDemo;

    [ObservableProperty] private bool _askCompatibility;
    [ObservableProperty] private bool _checkRevocationsOnline;
    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private string? _updateProblem;

    public SettingsViewModel(Session session, Action restart)
    {
        _session = session;
        _restart = restart;

        var local = LocalSettings.Load();
        // A saved StartMode wins. With none saved, the radio follows the current session.
        // Assigning the backing fields skips the change handlers, so building the view model saves
        // nothing.
        _startInDemo = local.StartMode == StartModes.Demo || (local.StartMode is null && session.IsDemo);
        _askCompatibility = local.AskCompatibility;
        _checkRevocationsOnline = local.CheckRevocationsOnline;
        _checkForUpdates = local.CheckForUpdates;
    }

    /// <summary>The radio's other half, so "with SolarWinds" reads as an option of its own.</summary>
    public bool StartInFull
    {
        get => !StartInDemo;
        // There is no notification of its own here. StartInFull is raised through
        // NotifyPropertyChangedFor on _startInDemo.
        set => StartInDemo = !value;
    }

    /// <summary>Only offered when the choice points somewhere else from where you are.</summary>
    public bool CanSwitchNow => StartInDemo != _session.IsDemo;

    public string SwitchNowText => StartInDemo ? "Open the demo now" : "Sign in to SolarWinds now";

    public string SwitchNowNote => StartInDemo
        ? "This closes your SolarWinds connection and opens the made-up network."
        : "This closes the demo and opens the sign-in.";

    [RelayCommand]
    private void SwitchNow()
    {
        // Checked again here because the command has no CanExecute, so it can be invoked while
        // there is nothing to switch to.
        if (CanSwitchNow) _restart();
    }

    public Updater Updates => Updater.Shared;

    [RelayCommand]
    private Task CheckNow() => Updates.CheckAsync();

    /// <summary>
    /// Says nothing when it works — the app restarts into the new version. When it doesn't, what
    /// went wrong goes on the card: the process is already on its way out by then, so a
    /// notification taken from it would never be seen.
    /// </summary>
    [RelayCommand]
    private async Task UpdateNow() => UpdateProblem = await Updates.InstallAsync();

    /// <summary>
    /// Each handler loads the file fresh and changes only its own field. That way it doesn't
    /// overwrite the other settings with values this view model holds.
    /// </summary>
    partial void OnStartInDemoChanged(bool value)
    {
        var local = LocalSettings.Load();
        local.StartMode = value ? StartModes.Demo : StartModes.Full;
        local.Save();
        AppLog.Instance.Info("Settings", value
            ? "Ixvitor will start in the demo."
            : "Ixvitor will start with your SolarWinds.");
    }

    partial void OnAskCompatibilityChanged(bool value)
    {
        var local = LocalSettings.Load();
        local.AskCompatibility = value;
        local.Save();
        AppLog.Instance.Info("Settings", value
            ? "Compatibility questions turned on."
            : "Compatibility questions turned off: you won't be asked and nothing is sent.");
    }

    partial void OnCheckRevocationsOnlineChanged(bool value)
    {
        var local = LocalSettings.Load();
        local.CheckRevocationsOnline = value;
        local.Save();
        AppLog.Instance.Info("Settings", value
            ? "Online revocation check turned on (from the next connection)."
            : "Online revocation check turned off: only the list that came with this version is used.");
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        var local = LocalSettings.Load();
        local.CheckForUpdates = value;
        local.Save();
        AppLog.Instance.Info("Settings", value
            ? "Update check turned on (after connecting)."
            : "Update check turned off: use Check now to look for updates.");
    }
}
