/*
 * Four kinds with explicit values; an unset ExtraKind reads as OtherAddress.
 */
namespace Ixvitor.Core.Inventory;

public enum ExtraKind
{
    OtherAddress = 0,
    Connected = 1,
    Neighbor = 2,
    NotMonitored = 3,
}
