/*
 * Layout choices with explicit values; an unset LayoutStyle reads as Auto.
 */
namespace Ixvitor.Core.Layout;

public enum LayoutStyle
{
    Auto = 0,
    Tree = 1,
    Layered = 2,
    Radial = 3,
}
