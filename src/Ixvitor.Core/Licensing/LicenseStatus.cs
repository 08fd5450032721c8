namespace Ixvitor.Core.Licensing;

/// <summary>The derived truth the UI and the engine read. State says how; License says what it's about.</summary>
public sealed record LicenseStatus(LicenseState State, License? License,
                                   string Fingerprint, string ServerName,
                                   DateTime TrustedNowUtc, string Message, IReadOnlyList<string> Problems)
{
    /// <summary>The banner appears this far before expiry.</summary>
    public static readonly TimeSpan WarnBefore = TimeSpan.FromDays(60);

    /// <summary>Anything but Full means writes are off; a revoked license locks.</summary>
    public LicenseMode Mode => State switch
    {
        LicenseState.Valid or LicenseState.ExpiringSoon => LicenseMode.Full,
        LicenseState.Revoked   => LicenseMode.Locked,
        _                      => LicenseMode.ReadOnly,
    };

    /// <summary>
    /// Counted from TrustedNowUtc and rounded up, so 0.2 days left shows 1 and 0.5 days past expiry
    /// shows 0. Further past expiry it goes negative, and it is null with no license.
    /// </summary>
    public int? DaysLeft => License is { } l
        ? (int)Math.Ceiling((l.ExpiresUtc - TrustedNowUtc).TotalDays) : null;

    /// <summary>One line saying why writes are off — names the cause and points the user back to where it's managed.</summary>
    public string? ReadOnlyReason => Mode switch
    {
        LicenseMode.Full => null,
        _                => Message + " Changes to SolarWinds are turned off; see Help > License.",
    };
}
