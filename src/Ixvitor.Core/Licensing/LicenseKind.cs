/*
 * Paid or Evaluation; an unset LicenseKind reads as Paid, value 0.
 */
namespace Ixvitor.Core.Licensing;

public enum LicenseKind
{
    Paid = 0,
    Evaluation = 1,
}
