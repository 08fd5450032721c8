using System.Text.Json.Nodes;
using Ixvitor.Core.Swis;

namespace Ixvitor.Core.Licensing;

/// <summary>Where "today" comes from for the license checks.</summary>
public static class TrustedClock
{
    /// <summary>The latest of the workstation clock and any other known clocks.</summary>
    public static DateTime Latest(DateTime pcUtc, params DateTime?[] others)
        => others.OfType<DateTime>().Append(pcUtc).Max();

    ///<summary>
    /// Both asks fail open on their own — a failed query leaves its value null, and a null in Latest() above just drops out.
    /// Only SwisRequestException is caught; anything else propagates.
    /// </summary>
    public static async Task<(DateTime? Engines, DateTime? NodeSync)> ReadSolarWindsAsync(ISwis swis, CancellationToken ct = default)
    {
        DateTime? eng = null, node = null;
        try
        {
            // The server's own current UTC time, independent of this workstation's clock.
            var r = await swis.QueryAsync("SELECT TOP 1 GETUTCDATE() AS T FROM Orion.Engines", null, ct);
            // An empty result or a non-string "T" leaves the value null.
            eng = r.FirstOrDefault()?["T"] is { } n ? Span(n) : null;
        }
        catch (SwisRequestException) { }

        try
        {
            var r = await swis.QueryAsync("SELECT MAX(LastSync) AS T FROM Orion.Nodes", null, ct);
            node = r.FirstOrDefault()?["T"] is { } n ? Span(n) : null;
        }
        catch (SwisRequestException) { }

        // Text without an offset is read as UTC; unparseable text yields null instead of throwing.
        static DateTime? Span(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s)
            && System.DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

        // A value more than two days ahead of this machine's clock is dropped rather than trusted.
        var limit = DateTime.UtcNow.AddDays(2);
        // Either value can only move Latest forward: a workstation set back 30 days is overridden,
        // one set ahead stays ahead.
        return (eng is not null && eng <= limit ? eng : null,
                node is not null && node <= limit ? node : null);
    }
}
