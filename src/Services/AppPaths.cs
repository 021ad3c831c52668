/*
 * Computes every on-disk location from the roaming AppData folder, except the temp folder, which
 * sits under the system temp path. Each property is rebuilt on every read, and EnsureFolders
 * creates the directories that the other services need before they touch files.
 */
using System;
using System.IO;

namespace Jallezo.Wpf.Services;

public static class AppPaths
{
    public static string AppFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jallezo");

    public static string DatabasePath =>
        Path.Combine(AppFolder, "jallezo.db");

    public static string BackupsFolder =>
        Path.Combine(AppFolder, "Backups");

    public static string LogsFolder =>
        Path.Combine(AppFolder, "Logs");

    public static string SettingsPath =>
        Path.Combine(AppFolder, "settings.json");

    public static string BackupStatePath =>
        Path.Combine(AppFolder, "backup-state.json");

    public static string LicensePath =>
        Path.Combine(AppFolder, "license.json");

    public static string LegacyLicenseKeyPath =>
        Path.Combine(AppFolder, "license.key");

    public static string TempFolder =>
        Path.Combine(Path.GetTempPath(), "Jallezo");

    /// <summary>
    /// Safe to call repeatedly because CreateDirectory does nothing for a directory that already
    /// exists; the log, settings and appearance services call it before each file access.
    /// </summary>
    public static void EnsureFolders()
    {
        Directory.CreateDirectory(AppFolder);
        Directory.CreateDirectory(BackupsFolder);
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(TempFolder);
    }
}
