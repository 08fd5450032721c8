namespace Ixvitor.Core.Licensing;

/// <summary>How the SWIS surface should treat a write right now.</summary>
public enum LicenseMode { Full, ReadOnly, Locked }

public enum LicenseState
{
    Evaluation,
    Full,
    GraceReadOnly,
    Consultant,
    Expired,
    Revoked,
}

public sealed class LicenseFormatException(string message) : Exception(message);
