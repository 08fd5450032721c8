using Ixvitor.App.Services;
using Ixvitor.Core.Logging;
using Xunit;

namespace Ixvitor.Tests;

// LocalSettings.Folder is process-wide: tests that set it share this collection so they don't run at once.
[Collection("LocalSettings")]
public class AppStartTests
{
    [Fact]
    public void LocalSettings_keep_what_was_saved()
    {
        LocalSettings.Folder = Directory.CreateTempSubdirectory("ixvitor-settings").FullName;
        var saved = LocalSettings.Load();
        saved.Server = "orion.example.test";
        saved.RememberMe = true;
        saved.CheckForUpdates = false;
        saved.TrustedCertificates["Orion.example.test:17774"] = "AB12";
        saved.Save();

        var loaded = LocalSettings.Load();
        Assert.Equal("orion.example.test", loaded.Server);
        Assert.True(loaded.RememberMe);
        Assert.False(loaded.CheckForUpdates);
        Assert.Equal("AB12", loaded.TrustedCertificates["orion.example.test:17774"]); // still case-insensitive
        Assert.Equal(saved.InstallId, loaded.InstallId);
    }

    [Fact]
    public void Diagnostics_leave_out_addresses_server_and_user()
    {
        LocalSettings.Folder = Directory.CreateTempSubdirectory("ixvitor-settings").FullName;
        var settings = LocalSettings.Load();
        settings.Server = "orion.corp.test";
        settings.Username = @"CORP\jsmith";
        settings.Save();
        AppLog.Instance.Warning("Login", @"Could not reach orion.corp.test:17774 (10.20.30.40, fe80::1ff:fe23:4567:890a) as CORP\jsmith.");

        string text = Diagnostics.Build(new TimeoutException("No answer from 10.20.30.40"), 50);

        Assert.DoesNotContain("orion.corp.test", text);
        Assert.DoesNotContain("jsmith", text);
        Assert.DoesNotContain("10.20.30.40", text);
        Assert.DoesNotContain("fe80::", text);
        Assert.Contains("Could not reach [server]:17774 ([IP], [IP]) as [user].", text);
    }
}
