using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using Ixvitor.App.Services;
using Ixvitor.Core.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ixvitor.App.ViewModels;

/// <summary>Backs the log window: the toggle, copy, save, clear and scroll-to-newest.</summary>
public sealed partial class LogViewModel : ObservableObject
{
    /// <summary>
    /// Limits only the view. Copy and Save always export the full buffer.
    /// </summary>
    private const int MaxShown = 5000;

    /// <summary>Hosting window listens and scrolls to the end.</summary>
    public event Action? EntryAppended;

    public ObservableCollection<LogEntry> Entries { get; } = [];

    [ObservableProperty] private bool _showDebug;
    [ObservableProperty] private string? _status;

    /// <summary>One log for the process; the Help menu opens its window.</summary>
    public static LogViewModel Shared { get; } = new();

    private LogViewModel()
    {
        Reload();
        // The handler is marshalled to the UI thread because Entries is bound there. If no
        // application or dispatcher exists, as during shutdown, the entry is silently not shown.
        AppLog.Instance.EntryAdded += e => Dispatcher()?.BeginInvoke(new Action(() => Append(e)));
    }

    // Entries arrive from any thread; the window subscribes to the result on the UI thread.
    private void Append(LogEntry e)
    {
        // Uses the same filter as Reload so live entries and a reloaded view agree.
        if (e.Level == LogLevel.Debug && !ShowDebug) return;
        Entries.Add(e);
        while (Entries.Count > MaxShown) Entries.RemoveAt(0);
        EntryAppended?.Invoke();
    }

    private void Reload()
    {
        Entries.Clear();
        // Filtering happens before TakeLast, so the cap counts only entries that will be shown.
        foreach (var e in AppLog.Instance.Entries.Where(e => ShowDebug || e.Level != LogLevel.Debug).TakeLast(MaxShown))
            Entries.Add(e);
    }

    partial void OnShowDebugChanged(bool value) => Reload(); // shown entries follow the checkbox

    /// <summary>Full log — all levels, whole buffer — straight to the clipboard.</summary>
    [RelayCommand]
    private void Copy()
    {
        Clipboard.SetText(AppLog.Instance.Export());
        Status = "Full log (including debug) copied to the clipboard.";
    }

    /// <summary>Paste-safe bundle: version, settings without addresses, recent log.</summary>
    [RelayCommand]
    private void CopyDiagnostics()
    {
        Clipboard.SetText(Diagnostics.Build(null, 300));
        Status = "Diagnostics copied (IP addresses, server and user names removed).";
    }

    /// <summary>Writes the log buffer (all levels) to a .txt the user names.</summary>
    [RelayCommand]
    private void Save()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Ixvitor_log_{DateTime.Now:yyyyMMdd-HHmm}.txt",
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
        };
        // ShowDialog returns bool?, so both null and false mean cancelled.
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, AppLog.Instance.Export() + Environment.NewLine);
        Status = $"Saved to {dialog.FileName}";
        AppLog.Instance.Info("Log", $"Log saved to {dialog.FileName}");
    }

    /// <summary>Empties the view only; the log itself keeps its entries.</summary>
    [RelayCommand]
    private void ClearView()
    {
        // The view refills only with new entries, or fully when ShowDebug changes and Reload runs.
        Entries.Clear();
        Status = "View cleared. The full log is still available to copy or save.";
    }

    private static System.Windows.Threading.Dispatcher? Dispatcher() => System.Windows.Application.Current?.Dispatcher;
}
