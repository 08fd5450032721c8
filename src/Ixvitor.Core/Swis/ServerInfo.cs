namespace Ixvitor.Core.Swis;

/// <summary>
/// A few details about a SolarWinds server, for the summary shown after connecting.
/// </summary>
public sealed record ServerInfo(string? Version, int? NodeCount, int? LinkCount, int? MapCount)
{
    /// <summary>
    /// Queries run one after another. Each one yields null on failure instead of throwing.
    /// </summary>
    public static async Task<ServerInfo> LoadAsync(ISwis swis, CancellationToken ct = default)
    {
        // Orion.InstalledModule lists what's installed.
        var version = await TryScalar(swis, "SELECT TOP 1 Version FROM Orion.InstalledModule WHERE Name = 'Orion Platform'",
                                      "Version", ct);
        // Fall back to the first module row if the name filter isn't on this deployment.
        version ??= await TryScalar(swis, "SELECT TOP 1 Version FROM Orion.InstalledModule", "Version", ct);

        // A count is null when its query fails or its value isn't a plain integer.
        var nodes  = await TryCount(swis, "SELECT COUNT(NodeID) AS N FROM Orion.Nodes", ct);
        var links  = await TryCount(swis, "SELECT COUNT(SrcNodeID) AS N FROM Orion.TopologyConnections", ct);
        var maps   = await TryCount(swis, "SELECT COUNT(ProjectID) AS N FROM Orion.Maps.Graphs", ct);

        return new ServerInfo(version, nodes, links, maps);
    }

    // Any single query failing shouldn't stop the connection — we're only summarising.
    private static async Task<string?> TryScalar(ISwis swis, string swql, string column, CancellationToken ct)
    {
        try
        {
            var rows = await swis.QueryAsync(swql, null, ct);
            return rows.FirstOrDefault()?[column]?.ToString();
        }
        catch (Exception e) when (e is SwisRequestException or SwisConnectionException)
        {
            // Only SWIS errors are swallowed. Cancellation and other exceptions still propagate.
            Logging.AppLog.Instance.Debug("Server", $"Optional query failed ({e.Message})");
            return null;
        }
    }

    /// <summary>
    /// "12" parses; "12.0" or a missing value gives null.
    /// </summary>
    private static async Task<int?> TryCount(ISwis swis, string swql, CancellationToken ct) =>
        int.TryParse(await TryScalar(swis, swql, "N", ct), out var n) ? n : null;
}
