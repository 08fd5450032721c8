/*
 * Six match methods numbered 0 to 5; an unset MatchMethod reads as None.
 */
namespace Ixvitor.Core.Visio;

public enum MatchMethod
{
    None = 0,
    IpAddress = 1,
    ExactName = 2,
    ShortName = 3,
    CloseName = 4,
    Manual = 5,
}
