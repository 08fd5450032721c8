/*
 * Four options with explicit values; an unset LinkMetrics reads as KeepCurrent.
 */
namespace Ixvitor.Core.Maps;

public enum LinkMetrics
{
    KeepCurrent = 0,
    Always = 1,
    OnlyWhenProblem = 2,
    Never = 3,
}
