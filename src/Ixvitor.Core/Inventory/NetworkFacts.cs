/*
 * Holds inventory facts as facet → node id → set of values, all matched case-insensitively, plus
 * display labels, routing adjacencies and source records. A Builder collects these, and Build
 * wraps its collections in an instance. Readers then ask which facets are present, whether a node
 * has a value, a node's values, a value's label, and per-value node counts sorted by
 * NaturalComparer for a picker. WithLive and With return new instances that swap whole facets
 * while sharing every other facet's per-node data with the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvitor.Core.Inventory;

public sealed class NetworkFacts
{
    public static NetworkFacts Empty { get; } = new Builder().Build();

    public sealed class Builder
    {
        /// <summary>
        /// Maps a facet name (case-insensitive) to node id, then to that node's values for the
        /// facet, also compared case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, HashSet<string>>> _values =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Labels are keyed by the upper-cased facet and value, so Label lookups ignore case
        /// without a custom comparer.
        /// </summary>
        private readonly Dictionary<(string Facet, string Value), string> _labels = new();
        private readonly List<Adjacency> _adjacencies = new();
        private readonly List<FactSource> _sources = new();

        /// <summary>
        /// Blank values are dropped and the rest are trimmed, so " x " and "X" end up as one entry.
        /// Only the first non-blank label given for a facet/value pair is kept, because TryAdd
        /// ignores later ones.
        /// </summary>
        public Builder Add(string facet, int nodeId, string value, string? label = null)
        {
            if (string.IsNullOrWhiteSpace(value))
                return this;
            value = value.Trim();

            if (!_values.TryGetValue(facet, out var byNode))
                _values[facet] = byNode = new();
            if (!byNode.TryGetValue(nodeId, out var set))
                byNode[nodeId] = set = new(StringComparer.OrdinalIgnoreCase);
            set.Add(value);

            if (!string.IsNullOrWhiteSpace(label))
                _labels.TryAdd((facet.ToUpperInvariant(), value.ToUpperInvariant()), label.Trim());
            return this;
        }

        public Builder Adjacency(Adjacency a)
        {
            _adjacencies.Add(a);
            return this;
        }

        public IReadOnlyList<Adjacency> Adjacencies => _adjacencies;

        public Builder Source(string what, bool found, string detail)
        {
            _sources.Add(new FactSource(what, found, detail));
            return this;
        }

        /// <summary>
        /// Counts node/value pairs, not distinct values: node 1 with {a, b} and node 2 with {a}
        /// give 3.
        /// </summary>
        public int Count(string facet) =>
            _values.TryGetValue(facet, out var byNode) ? byNode.Values.Sum(s => s.Count) : 0;

        /// <summary>
        /// Returns the stored set itself when present, otherwise a fresh empty set.
        /// </summary>
        public IReadOnlyCollection<string> Of(string facet, int nodeId) =>
            (_values.TryGetValue(facet, out var byNode) && byNode.TryGetValue(nodeId, out var set)
                ? set
                : new HashSet<string>());

        /// <summary>
        /// Hands over the builder's own collections without copying them, so anything added
        /// afterwards also shows in the built facts.
        /// </summary>
        public NetworkFacts Build() => new(_values, _labels, _adjacencies, _sources);
    }

    private readonly Dictionary<string, Dictionary<int, HashSet<string>>> _values;
    private readonly Dictionary<(string, string), string> _labels;

    public IReadOnlyList<Adjacency> Adjacencies { get; }
    public IReadOnlyList<FactSource> Sources { get; }

    private NetworkFacts(
        Dictionary<string, Dictionary<int, HashSet<string>>> values,
        Dictionary<(string, string), string> labels,
        IReadOnlyList<Adjacency> adjacencies,
        IReadOnlyList<FactSource> sources)
    {
        _values = values;
        _labels = labels;
        Adjacencies = adjacencies;
        Sources = sources;
    }

    /// <summary>Facets that actually have values, fixed order first so the UI doesn't reshuffle.</summary>
    public IEnumerable<string> Present =>
        Facets.Order.Where(f => _values.TryGetValue(f, out var a) && a.Count > 0)
            .Concat(_values.Keys.Where(k => !Facets.Order.Contains(k) && _values[k].Count > 0));

    public bool Has(string facet, int nodeId, string value) =>
        _values.TryGetValue(facet, out var byNode) &&
        byNode.TryGetValue(nodeId, out var set) &&
        set.Contains(value);

    public IReadOnlyCollection<string> Of(string facet, int nodeId) =>
        (_values.TryGetValue(facet, out var byNode) && byNode.TryGetValue(nodeId, out var set)
            ? set
            : new HashSet<string>());

    /// <summary>
    /// Falls back to the value itself when no label was added for it.
    /// </summary>
    public string Label(string facet, string value) =>
        _labels.TryGetValue((facet.ToUpperInvariant(), value.ToUpperInvariant()), out var l) ? l : value;

    /// <summary>Value → node count, for the picker, restricted to nodes that can still match.
    /// Naturally sorted: lon-lsa01 before lon-lsa10.</summary>
    public IReadOnlyList<(string Value, int Nodes)> Choices(string facet, IEnumerable<int> scope)
    {
        if (!_values.TryGetValue(facet, out var byNode))
            return Array.Empty<(string, int)>();

        // Each node adds at most one per value, since its set holds a value once, and nodes with
        // nothing for the facet are skipped. An id repeated in scope is counted again. Example:
        // scope 1,2,3 with node 1 {x}, node 2 {x, y} and node 3 absent gives x=2, y=1.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in scope)
            if (byNode.TryGetValue(id, out var set))
                foreach (var v in set)
                    counts[v] = counts.GetValueOrDefault(v) + 1;

        return counts.OrderBy(kv => kv.Key, NaturalComparer.Instance)
            .Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// The live, second-run overlay: adjacencies from a poll (SR `sr path`, EVPN state, …) and
    /// down-VRFs replace the "Routing adjacencies" and "VRF down" facets; every other facet keeps
    /// its reference values, so a "what's down" query can't blank out "what's on it".
    /// </summary>
    public NetworkFacts WithLive(
        IReadOnlyList<Adjacency> adjacencies,
        IReadOnlyDictionary<int, IReadOnlySet<string>> vrfsDown)
    {
        // Copies only the outer map, so unchanged facets keep sharing their per-node dictionaries
        // with this instance.
        var values = _values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // Gives one value to each node that has adjacencies: "Some down" if any has IsUp equal to
        // false, otherwise "All up". Nodes without adjacencies get no entry.
        values["Routing adjacencies"] = adjacencies.GroupBy(a => a.NodeId)
            .ToDictionary(g => g.Key, g => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { g.Any(a => a.IsUp == false) ? "Some down" : "All up" });

        // Nodes with an empty down set are left out, so they don't count as having the facet.
        values["VRF down"] = vrfsDown.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase));

        // Labels and sources carry over, while the given adjacencies replace the old list.
        return new NetworkFacts(values, _labels, adjacencies, Sources);
    }

    /// <summary>Replace one facet wholesale — e.g. the live layer taking over "Routing adjacencies".</summary>
    public NetworkFacts With(string facet, IReadOnlyDictionary<int, string> values)
    {
        var all = _values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // A blank value drops its node from the facet, and every other node gets a one-element
        // set. Unlike Add, values are not trimmed here.
        all[facet] = values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { kv.Value });
        return new NetworkFacts(all, _labels, Adjacencies, Sources);
    }

    /// <summary>
    /// Orders strings the way a human reads them: lon-lsa01 before lon-lsa10, 101 before 112.
    /// Plain ordinal sorting puts "10" right after "1", which is how you end up picking from a
    /// scrambled dropdown.
    /// </summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            // Null compares as an empty string.
            var (xa, xn) = Split(x ?? "");
            var (ya, yn) = Split(y ?? "");

            // Prefixes decide first, case-insensitively, and only equal prefixes go on to the
            // numeric tail.
            var byText = string.Compare(xa, ya, StringComparison.OrdinalIgnoreCase);
            if (byText != 0)
                return byText;

            // Example: lon-lsa01 and lon-lsa10 split to 1 and 10, so 01 sorts first. If either
            // side lacks a number, or both numbers match (a01 vs a1), the full strings decide.
            if (xn is { } xv && yn is { } yv && xv != yv)
                return xv.CompareTo(yv);

            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        private static (string Text, long? Number) Split(string s)
        {
            // Walks back over the trailing digit run: "101" becomes ("", 101), and "a1b" has no
            // tail. A tail too long for a long fails TryParse, and the whole string is kept as
            // text.
            var i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            return i < s.Length && long.TryParse(s[i..], out var n)
                ? (s[..i], n)
                : (s, null);
        }
    }
}
