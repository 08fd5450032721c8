/*
 * Client contract for SWQL queries that return lists of JSON objects, plus create, update and
 * delete writes, with Host, User and a settable reason that blocks writes.
 */
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Swis;

public interface ISwis
{
    string Host { get; }

    string User { get; }

    /// <summary>Why writes are refused right now, or null when they're open.</summary>
    string? WritesBlockedBy { get; set; }

    /// <summary>
    /// The parameters map and the token both have defaults, so a bare SWQL string is a complete
    /// call.
    /// </summary>
    Task<IReadOnlyList<JsonObject>> QueryAsync(
        string swql,
        IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken ct = default);

    Task UpdateAsync(string uri, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default);

    Task<string> CreateAsync(string entity, IReadOnlyDictionary<string, object?> properties, CancellationToken ct = default);

    Task DeleteAsync(string uri, CancellationToken ct = default);
}
