/*
 * Two-valued setting, Automatic or Manual; an unset DependencyMode reads as Automatic, value 0.
 */
namespace Ixvitor.Core.Dependencies;

public enum DependencyMode
{
    Automatic = 0,
    Manual = 1,
}
