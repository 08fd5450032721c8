using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.Services;

/// <summary>
/// A report safe to paste anywhere: versions, settings, the error and the recent log, with IP addresses,
/// the server's name and user names taken out.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    /// Any four dot-separated runs of one to three digits match, with no range check, so other
    /// four-part numbers in the text become [IP] as well.
    /// </summary>
    private static readonly Regex Ipv4 = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b");

    // Candidates only: times like 12:34:56 look alike, so each match is checked as an address.
    private static readonly Regex Ipv6 = new(@"(?<![\w:])[0-9A-Fa-f]{0,4}(?::[0-9A-Fa-f]{0,4}){2,7}(?![\w:])");

    private static string CrashFile => Path.Combine(LocalSettings.Folder, "crash-report.txt");

    public static Session? Session { private get; set; }

    public static string? SolarWindsVersion { private get; set; }

    /// <summary>Kept for the next start to offer, since the process is on its way out.</summary>
    public static void WriteCrashReport(Exception error)
    {
        try
        {
            Directory.CreateDirectory(LocalSettings.Folder);
            // A crash report carries the last 300 log lines.
            File.WriteAllText(CrashFile, Build(error, 300));
        }
        catch (IOException) { } // nothing more can be done while crashing
    }

    /// <summary>The last crash report, once: it is removed as it is read.</summary>
    public static string? TakeCrashReport()
    {
        if (!File.Exists(CrashFile)) return null;
        string report = File.ReadAllText(CrashFile);
        // Deleted once read, so a crash is offered at one start only.
        File.Delete(CrashFile);
        return report;
    }

    public static string Build(Exception? error, int lines)
    {
        var settings = LocalSettings.Load();
        var text = new StringBuilder()
            .AppendLine($"Ixvitor {typeof(Diagnostics).Assembly.GetName().Version?.ToString(3) ?? "?"} on {Environment.OSVersion}, .NET {Environment.Version}")
            .AppendLine($"SolarWinds {SolarWindsVersion ?? Session?.SolarWindsVersion ?? "(not read yet)"}, {(Session is null ? "not signed in" : Session.IsDemo ? "demo" : "real server")}")
            .AppendLine($"Settings: start {settings.StartMode ?? "(not chosen)"}, remember me {settings.RememberMe}, "
                + $"ask compatibility {settings.AskCompatibility}, online revocations {settings.CheckRevocationsOnline}, "
                + $"updates {settings.CheckForUpdates}, trusted certificates {settings.TrustedCertificates.Count}");
        if (error is not null)
            text.AppendLine().AppendLine("Error:").AppendLine(error.ToString());
        text.AppendLine().AppendLine($"Last {lines} log lines:");
        foreach (var entry in AppLog.Instance.Entries.TakeLast(lines))
            text.AppendLine(entry.ToString());

        // Scrubbing runs over the whole report, the settings line and the error text included.
        return Scrub(text.ToString(), settings);
    }

    private static string Scrub(string text, LocalSettings settings)
    {
        // The demo's made-up names are not private; replacing "demo" everywhere would only garble the log.
        var servers = new List<string?> { settings.Server };
        var users = new List<string?> { settings.Username, Environment.UserName };
        // Only a real connection adds its host and user; demo names stay readable.
        if (Session is { IsDemo: false } session)
        {
            servers.AddRange([session.Address.Host, session.Client.Host]);
            users.Add(session.Client.User);
        }

        // Names go before addresses, so a server given as an IP shows as [server], not [IP].
        text = Replace(text, servers, "[server]");
        text = Replace(text, users, "[user]");
        text = Ipv4.Replace(text, "[IP]");
        return Ipv6.Replace(text, m =>
            IPAddress.TryParse(m.Value, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[IP]" : m.Value);
    }

    // Whole names only: a Windows user called "root" must not turn RootChange into [user]Change.
    private static string Replace(string text, IEnumerable<string?> names, string placeholder)
    {
        // Longest first: "srv.corp.local" must go whole before "srv", since a dot is not a word
        // character and "srv" alone would leave "[server].corp.local".
        foreach (var name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim()).Distinct().OrderByDescending(n => n.Length))
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(name)}(?!\w)", placeholder, RegexOptions.IgnoreCase);
        return text;
    }
}
