/*
 * Thirteen event kinds numbered 0 to 12; an unset EventKind reads as Loop, not Other.
 */
namespace Ixvitor.Core.Inventory;

public enum EventKind
{
    Loop = 0,
    RootChange = 1,
    TopologyChange = 2,
    NeighborDown = 3,
    NeighborUp = 4,
    LinkDown = 5,
    LinkUp = 6,
    VrfDown = 7,
    VrfUp = 8,
    VpcFault = 9,
    PortBlocked = 10,
    Restart = 11,
    Other = 12,
}
