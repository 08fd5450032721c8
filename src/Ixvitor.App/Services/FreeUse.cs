using Ixvitor.Core.Licensing;

namespace Ixvitor.App.Services;

/// <summary>Whether exports (pictures, device lists) are open: they follow the licence everywhere, the demo included.</summary>
public static class FreeUse
{
    /// <summary>
    /// False until the first Update, so exports start shut.
    /// </summary>
    public static bool ExportsAllowed { get; private set; }

    /// <summary>Why exports are off, or null when they're open.</summary>
    public static string? ExportsBlockedBy { get; private set; } = "Checking the license…";

    public const string ExportNote = "Exports need a license for this server (Help > License)";

    public static event Action? Changed;

    /// <summary>Takes the latest licence check; null (server not identified) keeps exports off.</summary>
    public static void Update(LicenseStatus? status)
    {
        // Only Full opens exports; any other mode, or no status at all, keeps them shut.
        ExportsAllowed = status?.Mode == LicenseMode.Full;
        // A status that isn't Full supplies its own reason; only a missing status falls back to
        // the generic text.
        ExportsBlockedBy = ExportsAllowed ? null : status?.ReadOnlyReason ?? "The license couldn't be checked for this server.";
        // Raised on every update, even when nothing changed.
        Changed?.Invoke();
    }
}
