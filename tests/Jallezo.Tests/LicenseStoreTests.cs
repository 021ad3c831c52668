/*
 * Checks the local licence store. A saved state reads back field by field. A plain-text key file
 * in the older format is moved into the JSON file on load, and Clear deletes both files.
 */
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Xunit;

namespace Jallezo.Tests;

public class LicenseStoreTests
{
    [Fact]
    public void SaveState_ThenLoadState_GivesItBack()
    {
        var expires = new DateTime(2027, 6, 30, 0, 0, 0, DateTimeKind.Utc);

        LocalLicenseStore.SaveState(new LocalLicenseState
        {
            LicenseKey = "JLZ-TEST-0001",
            LastValidatedUtc = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc),
            LicenseTier = "Pro",
            ExpiresAtUtc = expires,
            ServiceName = "Autoservis Test"
        });

        var state = LocalLicenseStore.LoadState();

        Assert.NotNull(state);
        Assert.Equal("JLZ-TEST-0001", state.LicenseKey);
        Assert.Equal("Pro", state.LicenseTier);
        Assert.Equal(expires, state.ExpiresAtUtc);
        Assert.Equal("Autoservis Test", state.ServiceName);
        // Load returns only the key from the same stored state.
        Assert.Equal("JLZ-TEST-0001", LocalLicenseStore.Load());
    }

    [Fact]
    public void OldKeyFile_MovesIntoJson_AndClearRemovesBoth()
    {
        // Clearing first leaves no JSON state, so LoadState has to fall back on the old key file,
        // whose padding and newline it trims away.
        LocalLicenseStore.Clear();
        File.WriteAllText(AppPaths.LegacyLicenseKeyPath, "  JLZ-OLD-KEY \n");

        var state = LocalLicenseStore.LoadState();

        Assert.Equal("JLZ-OLD-KEY", state!.LicenseKey);
        // A migrated key carries no validation time, so LastValidatedUtc stays at MinValue.
        Assert.Equal(DateTime.MinValue, state.LastValidatedUtc);
        Assert.True(File.Exists(AppPaths.LicensePath));
        Assert.False(File.Exists(AppPaths.LegacyLicenseKeyPath));

        File.WriteAllText(AppPaths.LegacyLicenseKeyPath, "JLZ-OLD-KEY");
        LocalLicenseStore.Clear();

        Assert.False(File.Exists(AppPaths.LicensePath));
        Assert.False(File.Exists(AppPaths.LegacyLicenseKeyPath));
        Assert.Null(LocalLicenseStore.LoadState());
    }
}
