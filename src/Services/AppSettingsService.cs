/*
 * Loads and saves the main settings as indented JSON in settings.json. Normalize fills any missing
 * sections and clamps numbers into range before every save. Load always writes the normalized
 * result back, so out-of-range or missing values on disk are corrected on first read. Errors are
 * logged, not thrown: a failed load returns in-memory defaults and leaves the file as it was.
 */
using System;
using System.IO;
using System.Text.Json;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Services;

public static class AppSettingsService
{
    private static readonly object LockObject = new();

    /// <summary>
    /// Case-insensitive matching lets hand-edited JSON with different property casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static AppSettings Load()
    {
        try
        {
            AppPaths.EnsureFolders();

            if (!File.Exists(AppPaths.SettingsPath))
            {
                var created = CreateDefault();
                Save(created);
                return created;
            }

            var json = File.ReadAllText(AppPaths.SettingsPath);
            // A file holding the JSON literal null deserializes to null and is handled by the
            // branch below; malformed JSON throws and goes to the catch.
            var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);

            if (settings == null)
            {
                var fallback = CreateDefault();
                Save(fallback);
                return fallback;
            }

            Normalize(settings);
            Save(settings);
            return settings;
        }
        catch (Exception ex)
        {
            // The defaults are not saved here, so an unreadable file stays on disk unchanged.
            AppLogger.Error("Failed to load app settings. Using defaults.", ex);
            return CreateDefault();
        }
    }

    /// <summary>
    /// Normalizes the caller's object in place before writing, so the caller sees the clamped
    /// values afterwards.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            AppPaths.EnsureFolders();
            Normalize(settings);

            var json = JsonSerializer.Serialize(settings, JsonOptions);

            // Only the file write is locked; serialization happens outside, on whatever state the
            // object has at that moment.
            lock (LockObject)
            {
                File.WriteAllText(AppPaths.SettingsPath, json);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to save app settings.", ex);
        }
    }

    public static AppSettings CreateDefault()
    {
        var settings = new AppSettings();
        Normalize(settings);
        return settings;
    }

    /// <summary>
    /// Replaces null sections with new instances and clamps ranges: local backups kept 1–100,
    /// auto-backup interval 5–1440 minutes, cloud frequency 1–365 days, cloud backups kept 1–100.
    /// For example, an interval of 2 becomes 5 and one of 5000 becomes 1440.
    /// </summary>
    private static void Normalize(AppSettings settings)
    {
        settings.Backup ??= new BackupSettings();
        settings.Ui ??= new UiSettings();
        settings.Performance ??= new PerformanceSettings();
        settings.Cloud ??= new CloudSettings();

        if (settings.Backup.KeepLastBackups < 1)
            settings.Backup.KeepLastBackups = 1;

        if (settings.Backup.KeepLastBackups > 100)
            settings.Backup.KeepLastBackups = 100;

        if (settings.Backup.AutoBackupIntervalMinutes < 5)
            settings.Backup.AutoBackupIntervalMinutes = 5;

        if (settings.Backup.AutoBackupIntervalMinutes > 1440)
            settings.Backup.AutoBackupIntervalMinutes = 1440;

        // Blank text values get defaults, while the key and token are only made non-null, so an
        // empty string stays valid.
        if (string.IsNullOrWhiteSpace(settings.Ui.Theme))
            settings.Ui.Theme = "Default";

        if (string.IsNullOrWhiteSpace(settings.Cloud.Provider))
            settings.Cloud.Provider = "JallezoServer";

        if (string.IsNullOrWhiteSpace(settings.Cloud.ServerUploadUrl))
            settings.Cloud.ServerUploadUrl = "https://panel.jallezo.example/api/backups/upload";

        if (string.IsNullOrWhiteSpace(settings.Cloud.ServerTokenUrl))
            settings.Cloud.ServerTokenUrl = "https://panel.jallezo.example/api/backups/token";

        settings.Cloud.ServerBackupApiKey ??= "";
        settings.Cloud.ServerBackupToken ??= "";

        if (settings.Cloud.BackupEveryDays < 1)
            settings.Cloud.BackupEveryDays = 1;

        if (settings.Cloud.BackupEveryDays > 365)
            settings.Cloud.BackupEveryDays = 365;

        if (settings.Cloud.KeepLastCloudBackups < 1)
            settings.Cloud.KeepLastCloudBackups = 1;

        if (settings.Cloud.KeepLastCloudBackups > 100)
            settings.Cloud.KeepLastCloudBackups = 100;
    }
}
