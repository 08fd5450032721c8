/*
 * Checks that TierClassifier sets each device's tier by its hop count from the core.
 */
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Tiers;
using Xunit;

namespace Ixvitor.Tests;

public class TierClassifierTests
{
    static NetworkNode Switch(int id, string name) => new(id, name, $"10.0.0.{id}", "Cisco", "Catalyst 9300", NodeCategory.Network, 1, $"swis://{id}");

    [Fact]
    public void A_device_one_hop_from_the_core_is_distribution_and_two_hops_access()
    {
        // Links 1-2, 2-3 and 1-4: nodes 2 and 4 are one hop from node 1, and node 3 is two hops
        // away.
        var inv = new NetworkInventory([Switch(1, "hq-core1"), Switch(2, "sw-2"), Switch(3, "sw-3"), Switch(4, "sw-4")],
            [new NetworkLink(1, 2, "L2"), new NetworkLink(2, 3, "L2"), new NetworkLink(1, 4, "L2")]);

        var tiers = TierClassifier.Classify(inv, new TierRules());

        // Ordered by node id: 1 Core, 2 Distribution, 3 Access, 4 Distribution.
        Assert.Equal([Tier.Core, Tier.Distribution, Tier.Access, Tier.Distribution], tiers.OrderBy(t => t.Key).Select(t => t.Value.Tier));
    }
}
