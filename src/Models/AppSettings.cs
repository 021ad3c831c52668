/*
 * The settings tree: one root holding backup, UI, performance and cloud sections. Each section is
 * created when its owner is constructed, so none is null unless it is later set to null.
 */
using System;

namespace Jallezo.Wpf.Models;

public class AppSettings
{
    public BackupSettings Backup { get; set; } = new();
    public UiSettings Ui { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public CloudSettings Cloud { get; set; } = new();
}

public class BackupSettings
{
    public bool Enabled { get; set; } = true;
    public bool BackupOnExit { get; set; } = true;
    /// <summary>
    /// This is the number of local backups to keep; the default is the ten newest.
    /// </summary>
    public int KeepLastBackups { get; set; } = 10;
    public bool SmartBackupEnabled { get; set; } = true;
    /// <summary>
    /// The interval is in minutes, so the default of 60 means hourly.
    /// </summary>
    public int AutoBackupIntervalMinutes { get; set; } = 60;
}

public class UiSettings
{
    public string Theme { get; set; } = "Default";
}

public class PerformanceSettings
{
}

public class CloudSettings
{
    public bool CloudBackupEnabled { get; set; } = true;
    public string Provider { get; set; } = "JallezoServer";
    public int BackupEveryDays { get; set; } = 7;
    /// <summary>
    /// Null means no cloud backup has been recorded yet.
    /// </summary>
    public DateTime? LastCloudBackupUtc { get; set; }
    /// <summary>
    /// The server URLs and credentials start empty and must be filled in before an upload can be
    /// addressed anywhere.
    /// </summary>
    public string ServerUploadUrl { get; set; } = "";
    public string ServerTokenUrl { get; set; } = "";
    public string ServerBackupApiKey { get; set; } = "";
    public string ServerBackupToken { get; set; } = "";
    public DateTime? ServerBackupTokenIssuedUtc { get; set; }
    public int KeepLastCloudBackups { get; set; } = 10;
}
