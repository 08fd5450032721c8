/*
 * Samples this process once a second and turns the readings into display strings and a ranked
 * table. Start records a CPU-time baseline, samples once and starts the timer. Each tick measures
 * CPU against the previous sample, rebuilds Rows from Perf.Snapshot and picks a verdict. Stop only
 * halts the timer, and a later Start resets the baseline.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.ViewModels;

/// <summary>How much this app uses, and how much it waited — sampled once a second.</summary>
public sealed partial class PerformanceViewModel : ObservableObject
{
    /// <summary>
    /// Process caches its counters, so each sample calls Refresh before reading CPU time, working
    /// set and threads.
    /// </summary>
    private readonly Process _process = Process.GetCurrentProcess();
    private readonly DispatcherTimer _timer;
    private TimeSpan _lastCpu;
    private DateTime _lastSample;

    public ObservableCollection<PerfRow> Rows { get; } = [];

    [ObservableProperty] private string _cpu = "—";
    [ObservableProperty] private string _memory = "—";
    [ObservableProperty] private string _managed = "—";
    [ObservableProperty] private string _responsiveness = "—";
    [ObservableProperty] private string _responsivenessNote = "";
    [ObservableProperty] private string _threads = "—";
    [ObservableProperty] private string _verdict = "";

    public PerformanceViewModel()
    {
        // Background priority queues each tick behind input and rendering work, and ticks run on
        // the UI thread.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Sample();
    }

    public void Start()
    {
        _process.Refresh();
        _lastCpu = _process.TotalProcessorTime;
        _lastSample = DateTime.UtcNow;
        Sample();
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    [RelayCommand]
    private void ResetCounters()
    {
        Perf.Reset();
        // Samples at once so the cleared counters show without waiting for the next tick.
        Sample();
    }

    private void Sample()
    {
        _process.Refresh();

        var now = DateTime.UtcNow;
        var cpu = _process.TotalProcessorTime;
        var interval = (now - _lastSample).TotalMilliseconds;
        // CPU time used, divided by CPU time available, across all the cores.
        var cpuPercent = interval <= 0 ? 0 : (cpu - _lastCpu).TotalMilliseconds / (interval * Environment.ProcessorCount);
        (_lastCpu, _lastSample) = (cpu, now);

        // P0 multiplies by 100: 200 ms of CPU over a 1000 ms interval on 4 cores gives 200 / 4000
        // = 0.05, about 5 %.
        Cpu = $"{cpuPercent:P0}";
        // Integer division truncates, so 1.9 MB shows as 1 MB.
        Memory = $"{_process.WorkingSet64 / (1024 * 1024)} MB";
        Managed = $"{GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024)} MB · GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}";
        Threads = $"{_process.Threads.Count}";

        MeasureResponsiveness();

        var areas = Perf.Snapshot();
        // Each row's share is its Recent time over this sum, and the guard gives 0 when nothing
        // ran.
        var totalRecent = areas.Sum(a => a.Recent.TotalMilliseconds);

        Rows.Clear();
        var rank = 1;
        // Rank is only the position in Snapshot's order, because nothing is sorted here.
        foreach (var area in areas)
        {
            Rows.Add(new PerfRow(
                rank++,
                area.Name,
                area.Description,
                totalRecent <= 0 ? 0 : area.Recent.TotalMilliseconds / totalRecent,
                $"{Ms(area.Recent)}{(area.RecentCalls > 0 ? $"  ({area.RecentCalls}×)" : "")}",
                Ms(area.Total),
                $"{area.Calls:N0}",
                Ms(area.Slowest)));
        }

        // The verdict names the first area with recent time, so it also follows Snapshot's order.
        var busiest = areas.FirstOrDefault(a => a.Recent > TimeSpan.Zero);
        Verdict = busiest is null
            ? "Ixvitor has been idle for the last minute."
            : $"Busiest in the last minute: {busiest.Name} ({Ms(busiest.Recent)}). "
             + (busiest.Name is "SolarWinds requests" or "Live status" or "Loading devices"
                ? "That's mostly waiting on SolarWinds (network and server), not this PC."
                : "That's work done on this PC.");
    }

    /// <summary>
    /// How long the app takes to get back to doing anything. If the UI thread is busy when we
    /// ask, the answer is late — which is exactly what "freezing" feels like.
    /// </summary>
    private void MeasureResponsiveness()
    {
        var sw = Stopwatch.StartNew();
        // This is queued from inside Sample on the UI thread, so it cannot run before Sample
        // returns. The measured wait therefore includes the rest of Sample and anything else
        // already queued.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            var waited = sw.Elapsed.TotalMilliseconds;
            Responsiveness = $"{waited:0} ms";
            // For example, 120 ms falls between 50 and 150 and reads Slight delay.
            ResponsivenessNote = waited < 50 ? "Instant"
                               : waited < 150 ? "Slight delay"
                               : "Sluggish";
        });
    }

    /// <summary>
    /// 999 ms prints as 999 ms, and 1500 ms prints as 1.5 s.
    /// </summary>
    private static string Ms(TimeSpan t) => t.TotalMilliseconds < 1000 ? $"{t.TotalMilliseconds:0} ms" : $"{t.TotalSeconds:0.0} s";
}
