namespace Ixvitor.Core;

/// <summary>The SolarWinds versions and map formats Ixvitor's writes have been confirmed on.</summary>
public static class Compatibility
{
    // (SolarWinds release, map format); a release matches its service packs and hotfixes.
    private static readonly (string SolarWinds, string MapFormat)[] Confirmed =
    [
        ("2026.2", "4.2.0"),
    ];

    /// <summary>
    /// A null for either value is unconfirmed, and the map format must match exactly. The release
    /// matches itself or a dotted extension: "2026.2" and "2026.2.1" match, "2026.20" doesn't.
    /// </summary>
    public static bool IsConfirmed(string? solarWinds, string? mapFormat) =>
        solarWinds is not null && mapFormat is not null
        && Confirmed.Any(c => mapFormat == c.MapFormat
            && (solarWinds == c.SolarWinds || solarWinds.StartsWith(c.SolarWinds + ".", StringComparison.Ordinal)));

    public static string Describe(string? solarWinds, string? mapFormat) =>
        $"SolarWinds {solarWinds ?? "(version unknown)"} with map format {mapFormat ?? "(unknown)"}";
}
