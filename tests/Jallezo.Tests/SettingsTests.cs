/*
 * Checks how AppSettingsService.Load treats the settings file. A missing file is replaced by
 * written defaults, and out-of-range or blank values are pulled back into bounds and saved.
 */
using Jallezo.Wpf.Services;
using Xunit;

namespace Jallezo.Tests;

public class SettingsTests
{
    [Fact]
    public void Load_WithoutFile_WritesDefaults()
    {
        File.Delete(AppPaths.SettingsPath);

        var settings = AppSettingsService.Load();

        Assert.True(File.Exists(AppPaths.SettingsPath));
        Assert.True(settings.Backup.Enabled);
        Assert.True(settings.Backup.BackupOnExit);
        Assert.Equal(10, settings.Backup.KeepLastBackups);
        Assert.Equal(7, settings.Cloud.BackupEveryDays);
        Assert.Equal("JallezoServer", settings.Cloud.Provider);
        Assert.EndsWith("/api/backups/upload", settings.Cloud.ServerUploadUrl);
    }

    [Fact]
    public void Load_BringsOutOfRangeValuesBackIntoBounds()
    {
        File.WriteAllText(AppPaths.SettingsPath, """
            {
              "backup": { "keepLastBackups": 0, "autoBackupIntervalMinutes": 99999 },
              "ui": { "theme": "" },
              "cloud": { "backupEveryDays": 0, "keepLastCloudBackups": 500, "provider": " " }
            }
            """);

        var settings = AppSettingsService.Load();

        // From the JSON above, 0 kept backups becomes 1, 99999 minutes becomes 1440, 0 days
        // becomes 1 and 500 cloud backups becomes 100. The blank theme and provider fall back to
        // their defaults.
        Assert.Equal(1, settings.Backup.KeepLastBackups);
        Assert.Equal(1440, settings.Backup.AutoBackupIntervalMinutes);
        Assert.Equal("Default", settings.Ui.Theme);
        Assert.Equal(1, settings.Cloud.BackupEveryDays);
        Assert.Equal(100, settings.Cloud.KeepLastCloudBackups);
        Assert.Equal("JallezoServer", settings.Cloud.Provider);
        // The corrected value is written back to the file, not only returned.
        Assert.Contains("\"KeepLastBackups\": 1", File.ReadAllText(AppPaths.SettingsPath));
    }
}
