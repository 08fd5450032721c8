namespace Ixvitor.Core.Inventory;

/// <summary>
/// One verifiable observation the screen rests on, with the value it returned.
/// </summary>
public sealed record FactSource(string What, bool Found, string Detail)
{
    /// <summary>
    /// Found is left out, so a found and a missing fact with equal Detail print alike.
    /// </summary>
    public override string ToString() => $"{What}: {Detail}";
}

/// <summary>One routing adjacency, normalized across OSPF and BGP so the map can draw both.</summary>
public sealed record Adjacency(int NodeId, int? PeerId, string PeerIp, string Protocol,
    bool? IsUp, string? State = null);
