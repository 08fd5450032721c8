namespace Ixvitor.Core.Updates;

public enum UpdateOutcome
{
    Available = 0,
    UpToDate = 1,
    Unreachable = 2,
    NotTrusted = 3,
    NotSetUp = 4,
}
