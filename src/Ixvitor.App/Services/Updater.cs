/*
 * Wraps an UpdateChecker as observable state for the Settings card. CheckAsync stores the outcome,
 * the newer release (which also drives Available) and a message. InstallAsync downloads that
 * release, launches its installer and shuts the application down. Both set IsBusy for their whole
 * run and clear it in finally, so the card sees it drop even after a failure. InstallAsync depends
 * on Newer, so it only returns a message until a check has found a release.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Updates;

namespace Ixvitor.App.Services;

/// <summary>The update state the Settings card shows: the last check, what's available, and installing it.</summary>
public sealed partial class Updater(HttpClient http, IReadOnlyDictionary<string, ECDsa>? keys = null, string? manifestUrl = null)
    : ObservableObject
{
    private const string Source = "Updates";

    /// <summary>
    /// No client timeout, so a long download is not cut off after HttpClient's default of 100
    /// seconds.
    /// </summary>
    public static Updater Shared { get; } = new(new HttpClient { Timeout = Timeout.InfiniteTimeSpan });

    private readonly UpdateChecker _checker = new(http, keys) { ManifestUrl = manifestUrl ?? UpdateManifest.ManifestUrl };

    [ObservableProperty] private string _status = "Not checked yet.";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Available))] private UpdateManifest? _newer;
    [ObservableProperty] private UpdateOutcome? _outcome;
    [ObservableProperty] private bool _isBusy;

    public bool Available => Newer is not null;

    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public async Task CheckAsync()
    {
        IsBusy = true;
        try
        {
            var check = await _checker.CheckAsync(Current);
            Outcome = check.Outcome;
            Newer = check.Newer;
            Status = check.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Downloads and checks the release, starts its installer and closes Ixvitor; returns what went wrong, or null.</summary>
    public async Task<string?> InstallAsync()
    {
        // The pattern takes a local copy of Newer, so the release used below stays fixed even if a
        // later check changes the property.
        if (Newer is not { } release) return "There's no update to install; check first.";
        IsBusy = true;
        try
        {
            Status = $"Downloading Ixvitor {release.Version.ToString(3)}…";
            var installer = await _checker.DownloadAsync(release, Path.Combine(Path.GetTempPath(), "Ixvitor", "Updates"));
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            AppLog.Instance.Info(Source, $"Installing Ixvitor {release.Version.ToString(3)}; closing.");
            System.Windows.Application.Current.Shutdown();
            return null;
        }
        catch (Exception e) when (e is UpdateException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Status = e.Message;
            AppLog.Instance.Error(Source, e.Message);
            return e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
