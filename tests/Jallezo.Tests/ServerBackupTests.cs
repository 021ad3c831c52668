using Jallezo.Wpf.Data;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Jallezo.Tests;

[Collection("panel")]
public class ServerBackupTests(PanelFixture panel)
{
    private AppSettings SettingsForStandIn()
    {
        var settings = AppSettingsService.CreateDefault();
        settings.Cloud.ServerTokenUrl = panel.BaseUrl + "/api/backups/token";
        settings.Cloud.ServerUploadUrl = panel.BaseUrl + "/api/backups/upload";
        return settings;
    }

    private static async Task<string> MakeLocalBackupAsync()
    {
        using (var db = new BazaKontekst())
        {
            db.Klijenti.Add(new Klijent { ImePrezime = "Server backup" });
            await db.SaveChangesAsync();
        }

        var backup = await new LocalBackupService().CreateBackupAsync("server-test", force: true);
        Assert.True(backup.Success);
        return backup.BackupPath!;
    }

    private static void SaveLicence() =>
        LocalLicenseStore.SaveState(new LocalLicenseState { LicenseKey = "JLZ-BACKUP-KEY", CompanyName = "Autoservis Test" });

    [Fact]
    public async Task Upload_FetchesAndSavesAToken_AndTheFileLandsOnTheServer()
    {
        SaveLicence();
        var settings = SettingsForStandIn();
        var backupPath = await MakeLocalBackupAsync();

        var result = await new ServerBackupService().UploadBackupAsync(backupPath, settings, "scheduled-7-days");

        Assert.True(result.Success, result.Message);
        Assert.Equal("device-token", result.AuthMode);
        var stored = Path.Combine(panel.StorageFolder, result.ServerFileName);
        Assert.Equal(new FileInfo(backupPath).Length, new FileInfo(stored).Length);

        Assert.False(string.IsNullOrWhiteSpace(settings.Cloud.ServerBackupToken));
        // The new token is written into the settings object passed in and is also saved, since a
        // fresh Load returns it.
        Assert.Equal(settings.Cloud.ServerBackupToken, AppSettingsService.Load().Cloud.ServerBackupToken);
    }

    [Fact]
    public async Task Upload_WithARejectedToken_GetsANewOneAndRetries()
    {
        SaveLicence();
        var settings = SettingsForStandIn();
        settings.Cloud.ServerBackupToken = "TOKEN-THE-SERVER-NEVER-ISSUED";

        var result = await new ServerBackupService().UploadBackupAsync(await MakeLocalBackupAsync(), settings);

        Assert.True(result.Success, result.Message);
        Assert.NotEqual("TOKEN-THE-SERVER-NEVER-ISSUED", settings.Cloud.ServerBackupToken);

        // An upload address that refuses every new token too is tried twice and then fails.
        var uploads = 0;
        await using var refusing = WebApplication.Create();
        refusing.Urls.Add("http://127.0.0.1:0");
        refusing.MapPost("/upload", () => ++uploads < 5 ? Results.Unauthorized() : Results.Ok());
        await refusing.StartAsync();
        settings.Cloud.ServerUploadUrl = refusing.Urls.First() + "/upload";

        var refused = await new ServerBackupService().UploadBackupAsync(await MakeLocalBackupAsync(), settings);

        Assert.False(refused.Success);
        Assert.Equal(2, uploads);
    }

    [Fact]
    public async Task Upload_FailsWithoutLicence_AndIsSkippedWhenSwitchedOff()
    {
        var backupPath = await MakeLocalBackupAsync();
        LocalLicenseStore.Clear();

        var noLicence = await new ServerBackupService().UploadBackupAsync(backupPath, SettingsForStandIn());
        Assert.False(noLicence.Success);
        Assert.False(noLicence.IsSkipped);
        Assert.Contains("licenca", noLicence.Message);

        var off = SettingsForStandIn();
        off.Cloud.CloudBackupEnabled = false;
        // The licence is still cleared here, yet the result is skipped rather than failed, so the
        // switched-off setting is checked before the licence.
        Assert.True((await new ServerBackupService().UploadBackupAsync(backupPath, off)).IsSkipped);
    }

    [Fact]
    public void IsServerBackupDue_FollowsTheDayCount()
    {
        var service = new ServerBackupService();
        var settings = SettingsForStandIn();

        Assert.True(service.IsServerBackupDue(settings));

        // Six days since the last upload is not yet due, while eight days is; with no earlier
        // upload at all, a backup is due at once.
        settings.Cloud.LastCloudBackupUtc = DateTime.UtcNow.AddDays(-6);
        Assert.False(service.IsServerBackupDue(settings));

        settings.Cloud.LastCloudBackupUtc = DateTime.UtcNow.AddDays(-8);
        Assert.True(service.IsServerBackupDue(settings));

        settings.Cloud.CloudBackupEnabled = false;
        Assert.False(service.IsServerBackupDue(settings));
    }
}
