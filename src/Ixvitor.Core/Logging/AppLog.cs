using System.Collections.Concurrent;

namespace Ixvitor.Core.Logging;

/// <param name="Time">When the event happened.</param>
/// <param name="Level">How severe it is.</param>
/// <param name="Source">Where in the app it came from, e.g. "File.Load" or "Map.Drag".</param>
/// <param name="Message">What happened.</param>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Source, string Message)
{
    /// <summary>
    /// Level is padded to seven characters, the length of SUCCESS and WARNING, so messages line up.
    /// </summary>
    public override string ToString() => $"{Time:HH:mm:ss} {Level.ToString().ToUpperInvariant(),-7} {Source}: {Message}";
}

/// <summary>
/// The application's diagnostic log.
///
/// This is a place to write down what the app did and what it saw, for when someone
/// else needs to help. It is kept while the app runs so it can be shown or saved
/// later.
/// </summary>
public sealed class AppLog
{
    /// <summary>Most recent entries kept in memory. Plenty to diagnose with, and bounded so a
    /// long session can never use up memory.</summary>
    public const int MaxEntries = 10000;

    /// <summary>
    /// A concurrent queue lets Write be called from several threads without a lock.
    /// </summary>
    private readonly ConcurrentQueue<LogEntry> _entries = new();

    /// <summary>
    /// Raised on the calling thread whenever an entry is added.
    ///
    /// A viewer that is open right then can follow the diagnostic log live instead
    /// of re-reading the whole thing for every new line. Callers that marshal
    /// onto the UI thread do so themselves.
    /// </summary>
    public event Action<LogEntry>? EntryAdded;

    /// <summary>Entries in the order they were written.</summary>
    public IReadOnlyCollection<LogEntry> Entries => _entries.ToArray();

    public void Write(LogLevel level, string source, string message)
    {
        // Local time, which is what ToString prints.
        LogEntry entry = new(DateTime.Now, level, source, message);

        _entries.Enqueue(entry);
        // Oldest entries go first. With concurrent writers the count can briefly exceed
        // MaxEntries, and the loop stops if another thread empties the queue.
        while (_entries.Count > MaxEntries && _entries.TryDequeue(out _)) { }

        // Raised after the entry is stored, so an exception from a handler reaches the caller of
        // Write, but the entry is still logged.
        EntryAdded?.Invoke(entry);
    }

    public void Debug(string source, string message) => Write(LogLevel.Debug, source, message);
    public void Info(string source, string message) => Write(LogLevel.Info, source, message);
    public void Success(string source, string message) => Write(LogLevel.Success, source, message);
    public void Warning(string source, string message) => Write(LogLevel.Warning, source, message);
    public void Error(string source, string message) => Write(LogLevel.Error, source, message);

    /// <summary>Everything so far, one line per entry, for saving or copying out.</summary>
    public string Export() => string.Join(Environment.NewLine, _entries.Select(e => e.ToString()));

    /// <summary>The one shared instance; the app has a single diagnostic log.</summary>
    public static AppLog Instance { get; } = new();
}
