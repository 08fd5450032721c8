using Ixvitor.Core.Inventory;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Tiers;

namespace Ixvitor.App.Services;

/// <summary>
/// One connected session: the client, the user's rights, and a lazily-built inventory that pages
/// share (a full network loads once, not once per page).
/// </summary>
public sealed class AppState
{
    private NetworkInventory? _inventory;
    /// <summary>
    /// One permit, so concurrent InventoryAsync calls queue: two pages opening together share one
    /// load instead of both querying SWIS.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AppState(Session session)
    {
        Session = session;
        Rules = new TierRules();
        Rights = AccountRights.Unknown;
    }

    public Session Session { get; }

    /// <summary>How to tier nodes: configuration choices on the Tiers page, applied at Build time.</summary>
    public TierRules Rules { get; }

    public AccountRights Rights { get; set; }

    /// <summary>Raised after a build succeeds: pages that show the last build's numbers (Maps) refresh.</summary>
    public event Action? BuildCompleted;
    public void NotifyBuildCompleted() => BuildCompleted?.Invoke();

    /// <summary>
    /// What the last Build did: the network as it was, and how its nodes were tiered. Both are null
    /// until a build has run this session.
    /// </summary>
    public NetworkInventory? LastBuildInventory { get; set; }
    public IReadOnlyDictionary<int, TierAssignment>? LastBuildTiers { get; set; }

    /// <summary>
    /// The network as it stands: loaded if needed, and only reloaded when asked. Every page shows the
    /// same network, and polling SWIS on each page visit would be slow and hammer the server.
    /// </summary>
    public async Task<NetworkInventory> InventoryAsync(bool reload = false)
    {
        // Waiting before the null check is what lets a second caller reuse the result of a load
        // already under way.
        await _gate.WaitAsync();
        try
        {
            if (_inventory is null || reload)
            {
                // If the load throws, the previous inventory (or null) stays, the gate is still
                // released, and the next call tries again.
                _inventory = await InventoryLoader.LoadAsync(Session.Client);
            }
            return _inventory;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tier the given network under the user's rules. Reads the criticality property when the rules
    /// name one; a read failure logs a warning and leaves criticality unclassified.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, TierAssignment>> ClassifyAsync(NetworkInventory inv)
    {
        // Stays null when no property is named or the read fails, and the classifier is given null
        // then.
        IReadOnlyDictionary<int, string>? critical = null;
        if (!string.IsNullOrWhiteSpace(Rules.CriticalityProperty))
        {
            try
            {
                critical = await InventoryLoader.CustomPropertyValuesAsync(Session.Client, Rules.CriticalityProperty);
            }
            catch (Exception ex) when (ex is SwisRequestException or ArgumentException)
            {
                Ixvitor.Core.Logging.AppLog.Instance.Warning("Tiers", $"Couldn't read {Rules.CriticalityProperty}: {ex.Message}");
            }
        }

        return TierClassifier.Classify(inv, Rules, critical);
    }
}
