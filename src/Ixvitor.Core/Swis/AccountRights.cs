using System.Text.Json.Nodes;
using Ixvitor.Core.Inventory;
using Ixvitor.Core.Logging;

namespace Ixvitor.Core.Swis;

/// <summary>What the signed-in SolarWinds account is allowed to do.</summary>
public sealed record AccountRights(bool? CanEditMaps, bool? CanManageDependencies)
{
    /// <summary>Nothing is ruled out: not connected, or the account's rights couldn't be read.</summary>
    public static AccountRights Unknown { get; } = new(null, null);

    // The columns to read.
    private static readonly string[] Wanted =
    [
        "AllowAdmin", "AllowNodeManagement", "AllowOrionMapsManagement", "AllowMapManagement"
    ];

    /// <summary>True when an account is known to be allowed to edit maps, off when it is known not to.</summary>
    public bool? CanEditMaps { get; init; } = CanEditMaps;
    /// <summary>True when an account is known to be allowed to edit dependencies, off when it is known not to.</summary>
    public bool? CanManageDependencies { get; init; } = CanManageDependencies;

    /// <summary>An account is known to be unable to save maps (off, not merely unknown).</summary>
    public bool MapsBlocked => CanEditMaps == false;
    /// <summary>An account is known to be unable to manage dependencies (off, not merely unknown).</summary>
    public bool DependenciesBlocked => CanManageDependencies == false;

    /// <summary>A pasted API credential couldn't even read the rights columns: say that instead.</summary>
    public string? BlockedReason { get; init; }

    /// <summary>What the maps toolbox should say when it is off and nothing more specific is known.</summary>
    public string? MapsNote => MapsBlocked ? BlockedReason ?? "This SolarWinds account can't edit maps (Allow Orion Maps management is off for it), so "
        + "saving is turned off. You can still look at everything." : null;
    /// <summary>
    /// A BlockedReason from BlockedBy replaces the generic wording, since then the rights
    /// themselves were unreadable.
    /// </summary>
    public string? DependenciesNote => DependenciesBlocked ? BlockedReason ?? "This SolarWinds account can't manage dependencies (it needs node management rights), "
        + "so dependency changes are turned off." : null;

    /// <summary>Everything turned off with the given reason attached; this account's rights when there is no reason.</summary>
    public AccountRights BlockedBy(string? reason) => reason == null ? this : new AccountRights(false, false) { BlockedReason = reason };

    /// <summary>Read the signed-in account's rights, so the app can point at the settings that need changing
    /// instead of stopping at a 403.</summary>
    public static async Task<AccountRights> ReadAsync(ISwis swis, AppLog? log = null, CancellationToken ct = default)
    {
        log ??= AppLog.Instance;
        try
        {
            // Ask SWIS which of these columns this product actually has: later releases have renamed a few,
            // and asking for one that doesn't exist fails the whole question rather than returning nothing.
            var known = (await swis.QueryAsync("SELECT Name FROM Metadata.Property WHERE EntityName = 'Orion.Accounts'", null, ct))
                .Select(r => (string?)r["Name"])
                .OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var present = Wanted.Where(known.Contains).ToList();
            // AllowAdmin overrides every other flag, so if the product lacks that column the other
            // flags can't be trusted alone and nothing is ruled out.
            if (!present.Contains("AllowAdmin"))
                return Unknown;

            var row = (await swis.QueryAsync(
                $"SELECT AccountID, {string.Join(", ", present)} FROM Orion.Accounts WHERE AccountID = @u",
                new Dictionary<string, object?> { ["u"] = swis.User }, ct)).FirstOrDefault();
            // No matching account row is treated as "couldn't read", never as "everything off".
            if (row == null || (string?)row["AccountID"] == null)
                return Unknown;

            // A column this product doesn't have counts as unknown (null), not as off.
            bool? Flag(string name) => present.Contains(name) ? Yes(row[name]) : null;

            var admin = Flag("AllowAdmin") == true;
            // The maps column wins even when it says false; the older name is consulted only when
            // the first is missing or its value isn't recognised.
            var maps = admin ? true : Flag("AllowOrionMapsManagement") ?? Flag("AllowMapManagement");
            var dependencies = admin ? true : Flag("AllowNodeManagement");

            log.Info("Sign-in", $"Account rights: maps {Describe(maps)}, dependencies {Describe(dependencies)}.");
            return new AccountRights(maps, dependencies);
        }
        catch (SwisRequestException ex)
        {
            // Not being able to read the rights is not a reason to stop working: leave everything "on", and
            // the server's own refusal remains the authority.
            log.Debug("Sign-in", $"Couldn't read the account's rights ({ex.Message}); nothing is turned off.");
            return Unknown;
        }
    }

    private static string Describe(bool? b) => b == null ? "unknown" : b.Value ? "allowed" : "not allowed";

    // SWIS has returned "Yes"/"No", 1/0 and true/false for the same column in different releases.
    private static bool? Yes(JsonNode? v)
    {
        if (v is JsonValue val)
        {
            // Bool is tried first, then text, then integers; any nonzero integer counts as
            // allowed.
            if (val.TryGetValue<bool>(out var b)) return b;
            if (val.TryGetValue<string>(out var s)) return s.Trim().ToUpperInvariant() switch
            {
                "YES" or "TRUE" or "1" or "Y" => true,
                "NO" or "FALSE" or "0" or "N" => false,
                _ => null,
            };
            if (val.TryGetValue<int>(out var i)) return i != 0;
        }
        // JSON null, objects, arrays and unrecognised values all stay unknown rather than blocking
        // anything.
        return null;
    }
}
