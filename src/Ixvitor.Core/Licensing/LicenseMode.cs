/*
 * Three modes with explicit values; an unset LicenseMode reads as Full.
 */
namespace Ixvitor.Core.Licensing;

public enum LicenseMode
{
    Full = 0,
    ReadOnly = 1,
    Locked = 2,
}
