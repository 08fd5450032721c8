/*
 * Runs sign-in and map creation over a real HTTPS connection to a server started locally with
 * StandIn.StartAsync. SignInAsync repeats the login page's steps: the first ConnectAsync returns
 * NotSent and offers the server's certificate for review, and its thumbprint must match. After
 * TrustPendingCertificate, the second attempt sends the credentials. Each sign-in points
 * LocalSettings at a fresh folder, which is why the class is in the LocalSettings collection.
 */
using System.Security.Cryptography;
using Ixvitor.App.Services;
using Ixvitor.App.ViewModels;
using Ixvitor.Core.Licensing;
using Ixvitor.Core.Swis;
using SolarWinds;
using Xunit;

namespace Ixvitor.Tests;

// The real connection against the SolarWinds stand-in, started here on 127.0.0.1 with free ports.
[Collection("LocalSettings")]
public class SolarWindsStandInTests
{
    /// <summary>
    /// The server is started with these credentials; the wrong-password test relies on any other
    /// password being refused.
    /// </summary>
    const string User = "admin", Password = "s3cret";

    /// <summary>Connect as the login page does: the self-signed certificate comes up for review first, then is trusted.</summary>
    static async Task<(LoginViewModel Login, LoginOutcome Outcome)> SignInAsync(StandIn standIn, string password)
    {
        LocalSettings.Folder = Directory.CreateTempSubdirectory("ixvitor-settings").FullName;
        var login = new LoginViewModel { Server = $"127.0.0.1:{standIn.SwisPort}", Username = User };
        // NotSent: the attempt stops at the unknown certificate before any credentials go out.
        Assert.Equal(LoginOutcome.NotSent, await login.ConnectAsync(password));
        Assert.Equal(standIn.Certificate.Thumbprint, login.PendingCertificate?.Thumbprint);
        login.TrustPendingCertificate();
        return (login, await login.ConnectAsync(password));
    }

    [Fact]
    public async Task Sign_in_after_trusting_the_certificate_loads_the_network()
    {
        // await using disposes the server when the test ends.
        await using var standIn = await StandIn.StartAsync(User, Password, 0, 0);
        var (login, outcome) = await SignInAsync(standIn, Password);

        Assert.Equal(LoginOutcome.Success, outcome);
        Assert.Empty(LocalSettings.Load().TrustedCertificates);    // trusted for this session only: Remember Me is off
        var inventory = await new AppState(login.Session!).InventoryAsync();
        Assert.Contains(inventory.Nodes, n => n.Caption == "core-sw-01.example.net");
        // The signed-in account gets both rights.
        Assert.Equal(new AccountRights(true, true), await AccountRights.ReadAsync(login.Session!.Client));
    }

    [Fact]
    public async Task A_wrong_password_gives_the_sign_in_error_and_no_session()
    {
        await using var standIn = await StandIn.StartAsync(User, Password, 0, 0);
        var (login, outcome) = await SignInAsync(standIn, "wrong");

        Assert.Equal(LoginOutcome.SentAndFailed, outcome);
        // SentAndFailed tells a refused login apart from the attempt that stopped at the
        // certificate.
        Assert.Equal("127.0.0.1 refused the user name or password.", login.Error);
        Assert.Null(login.Session);
    }

    [Fact]
    public async Task A_map_is_created_through_the_web_console_only_once_a_licence_covers_the_server()
    {
        await using var standIn = await StandIn.StartAsync(User, Password, 0, 0);
        var session = (await SignInAsync(standIn, Password)).Login.Session!;
        var state = new AppState(session);
        // A fresh P-256 key is registered under "test-1", the key id the licence below names.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var store = new LicenseStore(Directory.CreateTempSubdirectory("ixvitor-lic").FullName);
        var license = new LicenseViewModel(state, new LicenseService(store, new Dictionary<string, ECDsa> { ["test-1"] = key }));
        var writer = new BuildViewModel(state).Writer;
        var console = $"https://127.0.0.1:{standIn.WebPort}";

        // No licence file exists yet, so the session is read-only, and CreateMapAsync fails with
        // the status's ReadOnlyReason as its error.
        session.ApplyLicense(await license.CheckAsync(), license.Error);
        await writer.CreateMapAsync("Stand-in map", console);
        Assert.Equal(license.Status!.ReadOnlyReason, writer.Error);

        // The licence covers the fingerprint the status reported, starts a day ago and runs a
        // year.
        var covering = new License("IXV-11", "Acme", "it@acme.example", "Standard",
            [new LicensedInstance(license.Status.Fingerprint, "Orion")],
            DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(365), 1, "", "test-1");
        // Written into the store's folder with LicenseStore.Extension and signed with the
        // registered key, so the next CheckAsync can find and verify it.
        File.WriteAllText(Path.Combine(store.Folder, "acme" + LicenseStore.Extension),
            SignedEnvelope.Sign(key, covering.ToJson()).ToText());
        session.ApplyLicense(await license.CheckAsync(), license.Error);
        await writer.CreateMapAsync("Stand-in map", console);

        // After the licence is applied again, the map is created.
        Assert.Contains(await session.Maps.ListMapsAsync(), m => m.DisplayName == "Stand-in map");
    }
}
