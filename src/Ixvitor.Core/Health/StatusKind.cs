/*
 * Four status levels with explicit values; an unset StatusKind reads as Good.
 */
namespace Ixvitor.Core.Health;

public enum StatusKind
{
    Good = 0,
    Muted = 1,
    Warning = 2,
    Bad = 3,
}
