/*
 * Node categories; Unknown is -1, so an unset NodeCategory reads as Other.
 */
namespace Ixvitor.Core.Inventory;

public enum NodeCategory
{
    Other = 0,
    Network = 1,
    Server = 2,
    Unknown = -1,
}
