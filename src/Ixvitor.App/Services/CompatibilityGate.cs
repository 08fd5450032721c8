using Ixvitor.Core;
using Ixvitor.Core.Logging;
using Ixvitor.Core.Maps;
using Ixvitor.Core.Swis;
using Wpf.Ui.Controls;

namespace Ixvitor.App.Services;

/// <summary>
/// The "does this map work on this SolarWinds version?" check, in two places: before Mark Up or
/// Build writes a map (letting the user through with a note), and once after a write succeeds
/// (asking whether it worked).
///
/// Why both: a write onto an untested (SolarWinds version, map format) pair is a real risk of a
/// half-written map. The yes/no answers travel back to Cydevex Software as anonymous reports; a "no"
/// also tells the user to use Backups, which can put the map back.
///
/// AskCompatibility in LocalSettings stops the question being asked.
/// </summary>
public static class CompatibilityGate
{
    // (SolarWinds version, map format) answers already given this session.
    private static readonly HashSet<string> Acknowledged = [];
    /// <summary>
    /// Pairs already asked "did it work?". Kept apart from Acknowledged so letting a write through
    /// doesn't skip the question afterwards. Both sets are static, so they last as long as the
    /// process.
    /// </summary>
    private static readonly HashSet<string> Asked = [];

    /// <summary>
    /// Example: ("A", "B") gives "A|B". A null part interpolates as empty, so an unreadable format
    /// gives "A|".
    /// </summary>
    private static string Key(string? sw, string? format) => $"{sw}|{format}";

    /// <summary>The two labels for one map: SolarWinds version, then map format. Cheap: one ServerInfo read (cached on the session), one map load.</summary>
    public static async Task<(string? SolarWinds, string? Format)> ReadAsync(Session session, MapSummary map)
    {
        // The version is read only while the session has none cached. A failure here is not caught
        // and reaches the caller.
        session.SolarWindsVersion ??= (await ServerInfo.LoadAsync(session.Client)).Version;
        string? format = null;
        // Only the listed exception types are swallowed; anything else still propagates.
        try { format = (await session.Maps.LoadAsync(map)).Version; }
        catch (Exception ex) when (ex is SwisRequestException or SwisConnectionException or MapNotFoundException or System.IO.InvalidDataException)
        {
            // Unreadable map: just omit the format from the report.
        }
        return (session.SolarWindsVersion, format);
    }

    /// <summary>
    /// Called before a write. True: go ahead (pair confirmed, already acknowledged, or the user said
    /// continue). False: the user backed out.
    /// </summary>
    // Split so the demo path names no WPF type (the tests run it where WPF can't load).
    public static Task<bool> BeforeWriteAsync(Session session, MapSummary map) =>
        session.IsDemo ? Task.FromResult(true) : AskBeforeWriteAsync(session, map); // demo tour: nothing real gets written

    private static async Task<bool> AskBeforeWriteAsync(Session session, MapSummary map)
    {
        var (sw, format) = await ReadAsync(session, map);
        if (Compatibility.IsConfirmed(sw, format) || Acknowledged.Contains(Key(sw, format)))
        {
            return true;
        }

        var dialog = new MessageBox
        {
            Title = "Not confirmed on this version yet",
            Content = $"Ixvitor hasn't been confirmed working on {Compatibility.Describe(sw, format)} yet.\n\n"
                + "It should work: Ixvitor only changes what it needs to and backs the map up first, so you can "
                + "put it back from Backups if anything looks wrong."
                + (LocalSettings.Load().AskCompatibility
                    ? " Afterwards you'll be asked whether it worked, which helps confirm this version."
                    : ""),
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
        };
        // Cancel and closing the dialog both count as backing out. The pair stays unacknowledged,
        // so the next write asks again.
        if (await dialog.ShowDialogAsync() != MessageBoxResult.Primary)
        {
            return false;
        }

        Acknowledged.Add(Key(sw, format));
        AppLog.Instance.Info("Compatibility", $"User chose to write on unconfirmed {Compatibility.Describe(sw, format)}.");
        return true;
    }

    /// <summary>
    /// Called after a write succeeded. Asks once per (SolarWinds, format) pair per session, not every
    /// time, so a user mapping a whole network isn't interrupted.
    /// No-op for demo (nothing was written), for versions already confirmed, and when the user turned
    /// the prompt off - the automatic reporting is off then too.
    /// </summary>
    /// <param name="action">What was done, which goes in the report ("Mark Up", "Map Build").</param>
    public static Task AfterWriteAsync(Session session, MapSummary map, string action) =>
        session.IsDemo || !LocalSettings.Load().AskCompatibility ? Task.CompletedTask : AskAfterWriteAsync(session, map, action);

    private static async Task AskAfterWriteAsync(Session session, MapSummary map, string action)
    {
        var (sw, format) = await ReadAsync(session, map);
        // Asked.Add both tests and marks, returning false when the key is already present. Marking
        // before the dialog opens means a second write that finishes meanwhile returns here
        // instead of raising another question.
        if (Compatibility.IsConfirmed(sw, format) || !Asked.Add(Key(sw, format)))
        {
            return; // confirmed, or already asked this session
        }

        var dialog = new MessageBox
        {
            Title = "Did it work?",
            Content = $"Open \"{map.DisplayName}\" in SolarWinds (refresh the page) and have a look.\n\n"
                + "Did it come out right?\n\n"
                + "Your answer is sent anonymously to Cydevex Software: only the Ixvitor and SolarWinds versions, "
                + "the map format and yes or no. No names, addresses or map contents.",
            PrimaryButtonText = "Yes, it worked",
            SecondaryButtonText = "No, something's wrong",
            CloseButtonText = "Not now",
        };
        var answer = await dialog.ShowDialogAsync();
        // None is what "Not now" or closing the dialog gives. Nothing is reported for it.
        if (answer == MessageBoxResult.None)
        {
            Asked.Remove(Key(sw, format)); // skipped: ask again after the next write
            return;
        }

        var worked = answer == MessageBoxResult.Primary;
        if (!worked)
        {
            AppLog.Instance.Warning("Compatibility", $"User reported a problem after {action} on {Compatibility.Describe(sw, format)}. Backups can put the map back.");
        }

        await CompatibilityReporter.SendAsync(new CompatibilityReport(
            IxvitorVersion: typeof(CompatibilityGate).Assembly.GetName().Version?.ToString(3) ?? "?",
            SolarWindsVersion: sw,
            MapFormat: format,
            Action: action,
            Worked: worked,
            InstallId: LocalSettings.Load().InstallId,
            SentAt: DateTimeOffset.Now));

        if (!worked)
        {
            var sorry = new MessageBox
            {
                Title = "Sorry about that",
                Content = "You can put the map back exactly as it was: open Backups (on the Maps page or in the map window) and restore the most recent one.",
                CloseButtonText = "OK",
            };
            await sorry.ShowDialogAsync();
        }
    }
}

/// <summary>One anonymous answer to "did it work?": versions, format and yes or no, nothing about the network.</summary>
public sealed record CompatibilityReport(string IxvitorVersion, string? SolarWindsVersion, string? MapFormat,
    string Action, bool Worked, string? InstallId, DateTimeOffset SentAt);

/// <summary>Sends the answers to Cydevex Software. Best effort: a report that can't be sent is only logged.</summary>
public static class CompatibilityReporter
{
    // Beside revoked.json on the vendor's site.
    private const string Url = "https://cydevexsoftware.example/compatibility";

    /// <summary>
    /// One client is shared by every report. The ten-second timeout surfaces as
    /// TaskCanceledException and is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task SendAsync(CompatibilityReport report)
    {
        try
        {
            using var response = await Http.PostAsync(Url, System.Net.Http.Json.JsonContent.Create(report));
            // A non-success status throws HttpRequestException, so a refused report is logged like
            // a network failure.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Instance.Warning("Compatibility", $"The report couldn't be sent ({ex.Message}).");
        }
    }
}
