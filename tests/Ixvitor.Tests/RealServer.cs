using System.Text.Json.Nodes;
using Ixvitor.App.Services;
using Ixvitor.Core.Swis;

namespace Ixvitor.Tests;

/// <summary>
/// The demo's answers, but not a DemoSwis: the session treats it as a real server. Once <see cref="Unreachable"/>
/// names a table, queries on it fail as an unreachable server does.
/// </summary>
sealed class RealServer(DemoSwis demo) : ISwis
{
    public string? Unreachable { get; set; }

    public string Host => demo.Host;
    public string User => demo.User;
    public string? WritesBlockedBy { get => demo.WritesBlockedBy; set => demo.WritesBlockedBy = value; }
    public Task<IReadOnlyList<JsonObject>> QueryAsync(string swql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken ct = default) =>
        Unreachable is not null && swql.Contains(Unreachable)
            ? throw new SwisConnectionException($"Couldn't reach {Host}.")
            : demo.QueryAsync(swql, parameters, ct);
    public Task UpdateAsync(string uri, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default) => demo.UpdateAsync(uri, properties, ct);
    public Task<string> CreateAsync(string entity, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default) => demo.CreateAsync(entity, properties, ct);
    public Task DeleteAsync(string uri, CancellationToken ct = default) => demo.DeleteAsync(uri, ct);
}
