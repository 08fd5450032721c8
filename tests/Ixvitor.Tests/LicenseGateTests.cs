/*
 * Checks how the licence decides whether the app may write. A Session over a server, an AppState
 * and a License page are joined as the main view model joins them, and each status change goes to
 * FreeUse and Session.ApplyLicense. Writes are tried with a delete that throws
 * SwisRequestException while WritesBlockedBy is set. Other tests cover read-only account rights,
 * saving the start mode, and trusting an update manifest only when a known key signed it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Licensing;
using Ixvitor.Core.Swis;
using Ixvitor.Core.Updates;
using Xunit;

namespace Ixvitor.Tests;

// FreeUse, DemoMode, DemoSwis.ReadOnlyAccount and LocalSettings.Folder are process-wide: one collection, run one at a time.
[Collection("LocalSettings")]
public class LicenseGateTests
{
    static readonly ServerAddress Address = new("demo.local", 17774, null);

    /// <summary>
    /// Each call makes a new temp folder, so licence stores and backups do not mix.
    /// </summary>
    static string Temp() => Directory.CreateTempSubdirectory("ixvitor-gate").FullName;

    /// <summary>The session, state and License page as MainViewModel makes them, with the licence joined as ApplyLicense joins it.</summary>
    static (Session Session, LicenseViewModel License) Start(ISwis client, ECDsa key)
    {
        var session = new Session(client, Address, false, backupFolder: Temp());
        // The service trusts one key, under the id test-1, which the signed licences below name.
        var license = new LicenseViewModel(new AppState(session),
            new LicenseService(new LicenseStore(Temp()), new Dictionary<string, ECDsa> { ["test-1"] = key }));
        // Applying on every StatusChanged keeps the write block in step with imports and removals.
        license.StatusChanged += s => Apply(session, license, s);
        return (session, license);
    }

    static void Apply(Session session, LicenseViewModel license, LicenseStatus? status)
    {
        // Export rights and the session's write block both follow the same status.
        FreeUse.Update(status);
        session.ApplyLicense(status, license.Error);
    }

    /// <summary>
    /// Used only to learn whether writes go through: a blocked client throws and an unblocked demo
    /// accepts it.
    /// </summary>
    static Task Write(Session session) => session.Client.DeleteAsync("swis://demo.local/Orion/Orion.Dependencies/DependencyId=none");

    [Fact]
    public async Task A_server_without_a_licence_stays_read_only_with_the_licences_reason()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Wrapped in RealServer, the demo is gated like a server that needs a licence, and until
        // the first check, writes are held with the checking message.
        var (session, license) = Start(new RealServer(new DemoSwis()), key);
        Assert.Equal("Checking the license…", session.Client.WritesBlockedBy);

        var status = await license.CheckAsync();
        Apply(session, license, status);

        Assert.Equal(LicenseState.Unlicensed, status!.State);
        Assert.Equal(status.ReadOnlyReason, session.Client.WritesBlockedBy);
        Assert.False(FreeUse.ExportsAllowed);
        await Assert.ThrowsAsync<SwisRequestException>(() => Write(session));
    }

    [Fact]
    public async Task The_demo_follows_the_licence_only_when_it_requires_one()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The bare demo ignores the licence until DemoMode.RequireLicense is set.
        var (session, license) = Start(new DemoSwis(), key);
        var status = await license.CheckAsync();
        try
        {
            Apply(session, license, status);
            Assert.Null(session.Client.WritesBlockedBy);
            await Write(session);

            DemoMode.RequireLicense = true;
            Apply(session, license, status);
            Assert.Equal(status!.ReadOnlyReason, session.Client.WritesBlockedBy);
            await Assert.ThrowsAsync<SwisRequestException>(() => Write(session));
        }
        finally
        {
            // Reset in finally because DemoMode is process-wide and would otherwise carry into
            // later tests.
            DemoMode.RequireLicense = false;
        }
    }

    [Fact]
    public async Task Importing_a_signed_licence_lifts_the_block_and_removing_it_brings_it_back()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (session, license) = Start(new RealServer(new DemoSwis()), key);
        Apply(session, license, await license.CheckAsync());
        // The licence names the fingerprint of demo-sw01 and runs from ten days ago to a year
        // ahead under key id test-1.
        var file = new License("IXV-7", "Acme", "it@acme.example", "Standard",
            [new LicensedInstance(InstanceFingerprint.Compute("demo-sw01"), "Orion")],
            DateTime.UtcNow.Date.AddDays(-10), DateTime.UtcNow.Date.AddDays(365), 1, "", "test-1");

        // Importing raises StatusChanged, so the block lifts without calling Apply here.
        await license.ImportAsync(SignedEnvelope.Sign(key, file.ToJson()).ToText());
        Assert.Null(session.Client.WritesBlockedBy);
        Assert.True(FreeUse.ExportsAllowed);
        await Write(session);

        // Removing the only installed licence brings back the unlicensed reason.
        await license.RemoveCommand.ExecuteAsync(Assert.Single(license.Installed));
        Assert.Equal(license.Status!.ReadOnlyReason, session.Client.WritesBlockedBy);
        Assert.False(FreeUse.ExportsAllowed);
    }

    [Fact]
    public async Task A_read_only_account_can_change_no_map_and_no_dependency()
    {
        var session = new Session(new DemoSwis(), Address, false, backupFolder: Temp());
        var state = new AppState(session);
        var maps = new MapsViewModel(state, _ => { }, _ => { }, _ => { });
        var dependencies = new DependenciesViewModel(state);

        // ReadOnlyAccount is static, so it is set only while the rights are read and is reset in
        // finally.
        DemoSwis.ReadOnlyAccount = true;
        try { state.Rights = await AccountRights.ReadAsync(session.Client); }
        finally { DemoSwis.ReadOnlyAccount = false; }
        // The pages take up the new rights only when RightsLoaded is called.
        maps.RightsLoaded();
        dependencies.RightsLoaded();

        Assert.False(maps.CanEdit);
        Assert.False(maps.CanUpdate);
        Assert.False(dependencies.CanChange);
        Assert.Contains("can't edit maps", maps.RightsNote);
        Assert.Contains("can't manage dependencies", dependencies.RightsNote);
    }

    [Fact]
    public void Settings_save_the_start_mode_and_switching_restarts()
    {
        LocalSettings.Folder = Temp();
        var restarted = false;
        var settings = new SettingsViewModel(new Session(new DemoSwis(), Address, false, backupFolder: Temp()), () => restarted = true);

        settings.StartInFull = true;
        Assert.Equal(StartModes.Full, LocalSettings.Load().StartMode);

        // Switching must call the restart callback given to the constructor.
        settings.SwitchNowCommand.Execute(null);
        Assert.True(restarted);
    }

    [Theory]
    [InlineData(true, UpdateOutcome.Available)]
    [InlineData(false, UpdateOutcome.NotTrusted)]
    public async Task The_update_check_trusts_only_a_signed_manifest(bool signedByUs, UpdateOutcome outcome)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A high version, so a trusted manifest counts as an available update.
        var manifest = new UpdateManifest(new Version(99, 0, 0), new Uri($"https://{UpdateManifest.DownloadHost}/ixvitor-99.exe"),
            new string('a', 64), 1000, "Fixes", DateTime.UtcNow);
        var text = SignedEnvelope.Sign(signedByUs ? key : stranger, manifest.ToJson()).ToText();

        // Served from this machine, as the downloads site would serve it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the system pick a free port, which is read back and released so
        // HttpListener can take it.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var site = new HttpListener();
        site.Prefixes.Add($"http://127.0.0.1:{port}/");
        site.Start();
        // Answers a single request with the signed text, then ends.
        var serve = Task.Run(async () =>
        {
            var context = await site.GetContextAsync();
            await using (var body = new StreamWriter(context.Response.OutputStream)) await body.WriteAsync(text);
        });

        // Only the key under UpdateManifest.KeyId is trusted, so the stranger's signature gives
        // NotTrusted.
        var updater = new Updater(new HttpClient(), new Dictionary<string, ECDsa> { [UpdateManifest.KeyId] = key },
            $"http://127.0.0.1:{port}/ixvitor-update.json");
        await updater.CheckAsync();
        // Awaiting serve makes sure the request was answered before the asserts.
        await serve;

        Assert.Equal(outcome, updater.Outcome);
        Assert.Equal(signedByUs, updater.Available);
    }
}
