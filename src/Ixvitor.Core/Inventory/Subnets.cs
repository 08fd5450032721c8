using System.Net;
using System.Net.Sockets;

namespace Ixvitor.Core.Inventory;

/// <summary>
/// Picks the subnets a sweep should cover.
/// Pure, so it's testable without a server.
/// </summary>
public static class Subnets
{
    /// <summary>
    /// Parses a free-form box the user may have typed into: any mix of CIDR
    /// networks and bare addresses, separated by commas or whitespace. A bare
    /// address becomes a /32 (or /128).
    /// </summary>
    public static bool TryParse(string text, out List<IPNetwork> networks, out string error)
    {
        networks = new List<IPNetwork>();
        error = "";

        // Null or blank text gives no tokens, so it succeeds with an empty list.
        var tokens = (text ?? "").Split(new[] { ',', ';', ' ', '\n', '\r', '\t' },
                                        StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (IPNetwork.TryParse(token, out var network))
            {
                networks.Add(network);
                continue;
            }
            if (IPAddress.TryParse(token, out var address))
            {
                // IPv4 gets /32, any other family /128. Duplicates are kept.
                networks.Add(new IPNetwork(address,
                    address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128));
                continue;
            }
            // Parsing stops at the first bad token, leaving the networks before it in the list.
            error = $"\"{token}\" isn't a valid network. Use CIDR form such as 10.20.0.0/24.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// IPv4 /24s the inventory's devices live in, with how many devices each
    /// holds, ordered by address.
    /// </summary>
    public static IReadOnlyList<(IPNetwork Network, int Devices)> Discover24s(NetworkInventory inventory) =>
        (from ip in inventory.Nodes.Select(n => n.Ip)
         where ip != null && ip.AddressFamily == AddressFamily.InterNetwork
         let bytes = ip!.GetAddressBytes()
         let network = new IPNetwork(new IPAddress([bytes[0], bytes[1], bytes[2], 0]), 24)
         group network by network.ToString() into g
         select (Network: g.First(), Devices: g.Count()))
        .OrderBy(t => t.Network.BaseAddress.GetAddressBytes(), ByteArrayComparer.Instance)
        .ToList();

    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        public int Compare(byte[]? x, byte[]? y)
        {
            for (var i = 0; i < Math.Min(x!.Length, y!.Length); i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return x.Length.CompareTo(y.Length);
        }
    }
}
