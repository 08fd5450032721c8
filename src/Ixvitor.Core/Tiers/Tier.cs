/*
 * Five tiers numbered 0 to 4; an unset Tier reads as Edge.
 */
namespace Ixvitor.Core.Tiers;

public enum Tier
{
    Edge = 0,
    Core = 1,
    Distribution = 2,
    Access = 3,
    Endpoint = 4,
}
