using System.Globalization;

namespace Ixvitor.Core.Licensing;

/// <summary>Where license files live on one PC.</summary>
public sealed class LicenseStore
{
    /// <summary>A dotted name users recognize when they find the file.</summary>
    public const string Extension = ".ixvitor-license";

    private string ClockFile => Path.Combine(Folder, "last-seen.txt");
    public string OnlineRevocationsFile => Path.Combine(Folder, "revoked-online.json");

    public LicenseStore(string folder) => Folder = folder;

    /// <summary>Where licenses are stored by default.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Ixvitor", "Licenses");

    public string Folder { get; }

    /// <summary>Every license file on disk, as text.</summary>
    public IReadOnlyList<string> ReadAll() => Directory.Exists(Folder)
        ? [.. Directory.GetFiles(Folder, "*" + Extension).Order().Select(File.ReadAllText)]
        : [];

    /// <summary>Import a license from its exact text, validating it first.</summary>
    public License Import(string text, IReadOnlyDictionary<string, System.Security.Cryptography.ECDsa> keys)
    {
        // FromFile throws before anything is written, so a failed import leaves the folder
        // untouched.
        var license = License.FromFile(text, keys);      // throws if it won't do

        Directory.CreateDirectory(Folder);
        // The file name keeps only ASCII letters, digits and hyphens from the id, so an id cannot
        // point outside the folder. Remove uses the same rule and must stay in step with it.
        // Importing the same id again overwrites the file.
        File.WriteAllText(Path.Combine(Folder,
            new string(license.LicenseId.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray()) + Extension),
            text.Trim());
        return license;
    }

    /// <summary>Remove a license by id.</summary>
    public void Remove(string licenseId)
    {
        var file = Path.Combine(Folder,
            new string(licenseId.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray()) + Extension);
        if (File.Exists(file))
            File.Delete(file);
    }

    /// <summary>
    /// The latest clock reading Ixvitor has seen, so winding the PC's clock back
    /// can't give an expired evaluation license more life.
    /// </summary>
    public DateTime? LastSeenUtc
    {
        get
        {
            if (!File.Exists(ClockFile)) return null;
            // An unreadable file counts the same as a missing one, null, and the clock floor
            // starts over.
            return DateTime.TryParse(File.ReadAllText(ClockFile).Trim(), null,
                DateTimeStyles.RoundtripKind, out var utc) ? utc.ToUniversalTime() : null;
        }
    }

    /// <summary>Remember a clock reading, but never move it backwards.</summary>
    public void RecordSeen(DateTime utc)
    {
        // An equal or earlier reading is ignored, so the stored value only ever moves forward.
        if (LastSeenUtc is { } heldAgo && heldAgo >= utc)
            return;

        try
        {
            Directory.CreateDirectory(Folder);
            // The "O" round-trip format keeps the exact time and its UTC kind for the parse above.
            File.WriteAllText(ClockFile, utc.ToString("O"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Still works without it; it just can't catch a later clock rollback.
        }
    }
}
