using System.Collections.Concurrent;
using System.Diagnostics;

namespace Ixvitor.Core.Logging;

/// <summary>Where the time went for one part of the app since the last reset.</summary>
/// <param name="Name">Which part this is, e.g. <see cref="Perf.Layout"/>.</param>
/// <param name="Description">What that part does, for showing to whoever is diagnosing.</param>
/// <param name="Calls">How many times it ran since the last reset.</param>
/// <param name="Total">How long all of those runs took together.</param>
/// <param name="Recent"><see cref="Total"/>, counting only runs in the last
/// <see cref="Perf.RecentWindow"/>, which is what to look at when the app is slow
/// <i>now</i>.</param>
/// <param name="RecentCalls">How many runs <see cref="Recent"/> is over.</param>
/// <param name="Slowest">The longest single run.</param>
public sealed record PerfArea(string Name, string Description, int Calls, TimeSpan Total, TimeSpan Recent, int RecentCalls, TimeSpan Slowest);

/// <summary>
/// Measures how long the main parts of the app take, so you can see where a slow
/// map is actually spending its time.
///
/// It is deliberately not a logger: adding a log line for every run of everything
/// would be useless for the parts that run often. It keeps a few numbers per part
/// instead, so how long a redraw takes can be watched all session long. What it is
/// not is a profiler: it measures the whole of a named part (all of a load, all of a
/// drag), not each method inside it, so it tells you where to look rather than the
/// line to fix.
/// </summary>
public static class Perf
{
    /// <summary>
    /// These strings are the keys of Stats and Descriptions, and are what a snapshot shows as the
    /// name.
    /// </summary>
    public const string Drawing = "Map drawing";
    public const string Requests = "SolarWinds requests";
    public const string Overlaps = "Overlap checks";
    public const string Layout = "Automatic layout";
    public const string Tiers = "Tier sorting";
    public const string Dependencies = "Dependency planning";
    public const string Search = "Device search";
    public const string Status = "Live status";
    public const string Inventory = "Loading devices";

    /// <summary>What each part does, so a diagnostic file explains itself.</summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        [Drawing] = "Redrawing the map after changes, zooms and drags",
        [Requests] = "Waiting for and reading SolarWinds API replies (mostly network and server time)",
        [Overlaps] = "Checking that no device names overlap",
        [Layout] = "Arranging devices into tiers and rows",
        [Tiers] = "Deciding each device's tier",
        [Dependencies] = "Working out which device depends on which",
        [Search] = "Finding devices as you type",
        [Status] = "Reading live status and alerts for the map (includes its SolarWinds requests)",
        [Inventory] = "Reading devices and links from SolarWinds (includes its requests)",
    };

    /// <summary>
    /// How far back <see cref="PerfArea.Recent"/> looks. Long enough that a pause
    /// wide enough to feel is inside it, short enough that it says how slow it is
    /// <i>now</i> rather than how slow the app has ever been.
    /// </summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(60);

    private static readonly ConcurrentDictionary<string, Stat> Stats = new();

    /// <summary>Times the rest of the enclosing block under <paramref name="area"/>, in a using.</summary>
    public static Scope Measure(string area) => new(area);

    /// <summary>Adds one already-measured run, for when the thing being timed already times itself.</summary>
    public static void Record(string area, long elapsedTicks)
    {
        // Concurrent first runs of an area end up sharing the one Stat the dictionary keeps.
        Stat stat = Stats.GetOrAdd(area, _ => new Stat());

        // Interlocked, because runs on different threads record into the same Stat at once.
        Interlocked.Increment(ref stat.Calls);
        Interlocked.Add(ref stat.Ticks, elapsedTicks);

        long seen;
        long recorded;
        // Retries only while this run beats the stored maximum and another thread changed it
        // between the read and the swap. Once the stored maximum is at least this run, the loop
        // ends without writing.
        do
        {
            recorded = elapsedTicks;
            seen = Interlocked.Read(ref stat.Max);
        }
        while (recorded > seen && Interlocked.CompareExchange(ref stat.Max, elapsedTicks, seen) != seen);

        long now = Stopwatch.GetTimestamp();
        stat.Recent.Enqueue((now, elapsedTicks));
        // Pruning on every record keeps each queue to the runs inside the window, however long the
        // session.
        Prune(stat, now);
    }

    private static void Prune(Stat s, long now)
    {
        // This is the window in Stopwatch ticks. With a Frequency of 10,000,000 per second, 60 s
        // puts the cutoff 600,000,000 ticks before now.
        long cutoff = now - (long)(RecentWindow.TotalSeconds * Stopwatch.Frequency);
        lock (s) // two prunes at once would both take the same old run, and with it a recent one
            while (s.Recent.TryPeek(out (long At, long Ticks) first) && first.At < cutoff) s.Recent.TryDequeue(out _);
    }

    /// <summary>Every part measured so far, slowest recently first, then by total since the last reset.</summary>
    public static IReadOnlyList<PerfArea> Snapshot()
    {
        // One timestamp for every area, so all Recent values cover the same window.
        long now = Stopwatch.GetTimestamp();

        return Stats.Select(kv =>
        {
            // Pruned before reading, so an area that has gone quiet shows zero recent time instead
            // of its last busy minute.
            Prune(kv.Value, now);

            (long At, long Ticks)[] recent = kv.Value.Recent.ToArray();

            return new PerfArea(
                kv.Key,
                Descriptions.GetValueOrDefault(kv.Key, ""),
                kv.Value.Calls,
                ToTimeSpan(kv.Value.Ticks),
                ToTimeSpan(recent.Sum(r => r.Ticks)),
                recent.Length,
                ToTimeSpan(kv.Value.Max));
        })
        .OrderByDescending(a => a.Recent)
        .ThenByDescending(a => a.Total)
        .ToList();
    }

    /// <summary>
    /// Drops every area; a Scope still open records into a fresh Stat when it ends.
    /// </summary>
    public static void Reset() => Stats.Clear();

    /// <summary>
    /// Takes Stopwatch ticks, not TimeSpan ticks. With a Frequency of 1,000,000, 2,500,000 ticks is
    /// 2.5 s.
    /// </summary>
    internal static TimeSpan ToTimeSpan(long ticks) => TimeSpan.FromSeconds((double)ticks / Stopwatch.Frequency);

    private sealed class Stat
    {
        /// <summary>
        /// Fields, not properties, so Interlocked can take them by reference.
        /// </summary>
        public int Calls;
        public long Ticks;
        public long Max;

        /// <summary>
        /// Each run as its own number, for as long as it matters. An average over the
        /// session is exactly how "the map slowed down over time" stops being visible:
        /// it dilutes the slowness with every fast run before it.
        /// </summary>
        public readonly ConcurrentQueue<(long At, long Ticks)> Recent = new();
    }

    /// <summary>
    /// A struct, so timing a block allocates nothing; each Dispose records one run.
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        private readonly string _area;
        private readonly long _start;

        public Scope(string area)
        {
            _area = area;
            _start = Stopwatch.GetTimestamp();
        }

        public void Dispose() => Record(_area, Stopwatch.GetTimestamp() - _start);
    }
}
