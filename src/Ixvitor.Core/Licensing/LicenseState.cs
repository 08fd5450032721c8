/*
 * Seven states numbered 0 to 6; an unset LicenseState reads as Valid.
 */
namespace Ixvitor.Core.Licensing;

public enum LicenseState
{
    Valid = 0,
    ExpiringSoon = 1,
    Unlicensed = 2,
    Expired = 3,
    WrongInstance = 4,
    Invalid = 5,
    Revoked = 6,
}
