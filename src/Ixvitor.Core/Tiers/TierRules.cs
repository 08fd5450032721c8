namespace Ixvitor.Core.Tiers;

/// <summary>One node's tiering decision and the reason behind it - shown in the UI so the map stays explainable.</summary>
public sealed record TierAssignment(int NodeId, Tier Tier, string Reason);

/// <summary>
/// User-editable classification rules: name keywords per tier, device types that mark edge gear,
/// and an optional CriticalityProperty → value → tier map, plus per-node overrides.
/// </summary>
public sealed class TierRules
{
    /// <summary>Name keywords for each tier.</summary>
    public Dictionary<Tier, List<string>> Keywords { get; } = new()
    {
        [Tier.Core]         = ["core"],
        [Tier.Distribution] = ["dist", "agg"],
        [Tier.Access]       = ["acc", "access", "stack", "idf"],
        [Tier.Edge]         = ["rtr", "router", "fw", "firewall", "edge", "wan", "gw"],
    };

    /// <summary>Device-type substrings that mark edge gear.</summary>
    public List<string> EdgeDeviceTypes { get; } = ["fortigate", "palo alto", "asa", "isr", "router", "srx", "firepower", "sonicwall", "meraki mx"];

    /// <summary>ECS custom-property key holding criticality (blank = ignore this rule).</summary>
    public string? CriticalityProperty { get; set; }

    /// <summary>The tiers in keyword order.</summary>
    public static readonly Tier[] KeywordOrder = [Tier.Core, Tier.Distribution, Tier.Access, Tier.Edge];

    /// <summary>
    /// Keys are matched ignoring case, and the classifier trims the property value before it looks
    /// it up.
    /// </summary>
    public Dictionary<string, Tier> CriticalityMap { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by NodeId. An entry here beats every other rule.
    /// </summary>
    public Dictionary<int, Tier> Overrides { get; } = new();

    /// <summary>Parses the UI's "value=Tier, value=Tier" criticality list. Returns false with a message on bad input.</summary>
    public bool TrySetCriticalityMap(string text, out string error)
    {
        // The error is empty whenever the method returns true.
        error = "";
        var parsed = new Dictionary<string, Tier>(StringComparer.OrdinalIgnoreCase);
        // Commas, semicolons and newlines all separate entries. Empty pieces are dropped, so blank
        // text clears the map.
        foreach (var part in text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // IsDefined rejects numbers such as "7", which TryParse would otherwise accept as a
            // Tier.
            if (kv.Length != 2 || !Enum.TryParse<Tier>(kv[1], ignoreCase: true, out var t) || !Enum.IsDefined(t))
            { error = $"\"{part}\" should look like value=Tier (tiers: {string.Join(", ", Enum.GetNames<Tier>())})."; return false; }
            // When a value appears twice, the later entry wins.
            parsed[kv[0]] = t;
        }
        // The map is replaced only after the whole text has parsed, so bad input leaves the old
        // map as it was.
        CriticalityMap.Clear();
        foreach (var (k, v) in parsed) CriticalityMap[k] = v;
        return true;
    }
}
