using System.Text.Json;
using System.Text.Json.Serialization;
using Ixvitor.Core.Logging;

namespace Ixvitor.App.Services;

/// <summary>This user's choices on this PC, as JSON in local app data. Passwords are not here: they go to Windows Credential Manager.</summary>
public sealed class LocalSettings
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        // Fill the case-insensitive dictionaries below instead of replacing them.
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
    };

    /// <summary>Where the file lives; tests point it at a temporary folder.</summary>
    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvitor");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary><see cref="StartModes"/>, or null until the user has chosen.</summary>
    public string? StartMode { get; set; }

    public string? Server { get; set; }
    public string? Username { get; set; }
    public bool RememberMe { get; set; }

    /// <summary>"host:port" → thumbprint of a certificate the user chose to trust.</summary>
    public Dictionary<string, string> TrustedCertificates { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>SWIS host → the web console address the user gave for it.</summary>
    public Dictionary<string, string> WebConsoles { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These defaults hold when a key is missing from the file, because Deserialize only sets
    /// properties that are present.
    /// </summary>
    public bool AskCompatibility { get; set; } = true;
    public bool CheckRevocationsOnline { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>An anonymous id for this installation, made on first use.</summary>
    public string? InstallId { get; set; }

    /// <summary>The custom property the map's site boxes were last grouped by.</summary>
    public string? SiteBoxProperty { get; set; }

    public static LocalSettings Load()
    {
        LocalSettings? settings = null;
        if (File.Exists(FilePath))
        {
            // Only malformed JSON falls back to the defaults; read errors such as a locked file
            // propagate. A file that holds just null also yields the defaults.
            try { settings = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath), Json); }
            catch (JsonException ex)
            {
                AppLog.Instance.Warning("Settings", $"The settings file couldn't be read; starting from the defaults ({ex.Message}).");
            }
        }

        settings ??= new LocalSettings();
        // A first Load also writes the file, so loading can create the folder.
        if (settings.InstallId is null)
        {
            // "N" gives 32 hex digits with no hyphens.
            settings.InstallId = Guid.NewGuid().ToString("N");
            settings.Save();
        }
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Rewrites the whole file, so everything in this object is saved together.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
