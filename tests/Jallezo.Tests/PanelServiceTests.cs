using System.Net.Http.Json;
using Jallezo.Wpf.Services;
using Xunit;

namespace Jallezo.Tests;

[Collection("panel")]
public class PanelServiceTests(PanelFixture panel)
{
    [Fact]
    public async Task Licence_ActivationAndValidation_AreRefusedWithTheServersMessage()
    {
        var service = new LicenseService();

        var activation = await service.ActivateAsync("JLZ-ANY-KEY");
        var validation = await service.ValidateAsync("JLZ-ANY-KEY");

        Assert.False(activation!.Valid);
        Assert.False(validation!.Valid);
        Assert.Contains("Licenca nije važeća", activation.Message);
    }

    [Fact]
    public async Task WebEntry_SubmittedOnline_IsPendingUntilImported()
    {
        using var http = new HttpClient();
        var submit = await http.PostAsJsonAsync(panel.BaseUrl + "/api/web-entries", new
        {
            clientName = "Selma Begić",
            phone = "062 444 555",
            registration = "O45-J-678",
            vehicleMake = "Opel",
            vehicleModel = "Astra",
            vehicleYear = "2012",
            mileage = "198.000",
            description = "Kuca motor"
        });
        submit.EnsureSuccessStatusCode();

        var service = new WebQuickEntryService();
        var pending = await service.GetPendingEntriesAsync(100);

        Assert.True(pending.Success);
        var entry = Assert.Single(pending.Entries, x => x.ClientName == "Selma Begić");
        Assert.Equal("O45-J-678", entry.Registration);
        Assert.Contains("O45-J-678", entry.ToString());
        // The local creation time must come out as text other than "-", so a creation time came
        // through.
        Assert.NotEqual("-", entry.CreatedAtLocalText);

        Assert.True((await service.MarkImportedAsync(entry.Id)).Success);
        Assert.DoesNotContain((await service.GetPendingEntriesAsync(100)).Entries, x => x.Id == entry.Id);

        // Once imported, the entry is no longer pending, so rejecting it afterwards fails with the
        // server's message.
        var again = await service.MarkRejectedAsync(entry.Id);
        Assert.False(again.Success);
        Assert.Contains("nije pronađen", again.Message);
    }

    [Fact]
    public async Task UpdateCheck_ReportsAvailableAndRequiredVersions()
    {
        await File.WriteAllTextAsync(panel.VersionFile, """
            { "success": true, "latestVersion": "9.1.0.0", "minimumRequiredVersion": "0.9",
              "downloadUrl": "http://127.0.0.1/setup.exe", "releaseNotes": "Nova verzija", "mandatory": false }
            """);

        var available = await AppUpdateCheckService.CheckForUpdateSafeAsync();

        Assert.True(available.Success);
        Assert.True(available.UpdateAvailable);
        // The minimum of 0.9 is below the installed version, so an update is offered but not
        // required. Once the minimum is raised to 9.0 below, the same latest version becomes
        // required.
        Assert.False(available.UpdateRequired);
        Assert.Equal("9.1.0.0", available.LatestVersion);
        Assert.Equal("http://127.0.0.1/setup.exe", available.DownloadUrl);

        await File.WriteAllTextAsync(panel.VersionFile, """
            { "success": true, "latestVersion": "9.1.0.0", "minimumRequiredVersion": "9.0" }
            """);

        Assert.True((await AppUpdateCheckService.CheckForUpdateSafeAsync()).UpdateRequired);

        // A mandatory release that is already installed asks for nothing.
        var installed = typeof(AppUpdateCheckService).Assembly.GetName().Version;
        await File.WriteAllTextAsync(panel.VersionFile,
            $$"""{ "success": true, "latestVersion": "{{installed}}", "minimumRequiredVersion": "0.9", "mandatory": true }""");

        var current = await AppUpdateCheckService.CheckForUpdateSafeAsync();
        Assert.False(current.UpdateAvailable);
        Assert.False(current.UpdateRequired);
    }

    [Fact]
    public async Task WithTheServerDown_ServicesReportFailure()
    {
        await panel.WhileDownAsync(async () =>
        {
            // The entry and update services report failure through Success and Message, while the
            // licence service throws.
            var pending = await new WebQuickEntryService().GetPendingEntriesAsync(100);
            Assert.False(pending.Success);
            Assert.False(string.IsNullOrWhiteSpace(pending.Message));

            Assert.False((await AppUpdateCheckService.CheckForUpdateSafeAsync()).Success);

            // App's offline grace period starts from this exception.
            await Assert.ThrowsAnyAsync<Exception>(() => new LicenseService().ValidateAsync("JLZ-ANY-KEY"));
        });
    }
}
