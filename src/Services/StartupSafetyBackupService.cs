/*
 * Copies the SQLite database file into a BeforeUpdate folder before an update, at most once for
 * each combination of app version, file size and last write time. The public entry runs the work
 * on a worker thread and turns any exception into a failed result. A missing or empty database, or
 * a state equal to the one in the marker file, returns success with no backup path. After a copy
 * the marker is rewritten and the folder is pruned to the newest twenty copies.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jallezo.Wpf.Models;
using Microsoft.Data.Sqlite;

namespace Jallezo.Wpf.Services
{
    public static class StartupSafetyBackupService
    {
        /// <summary>
        /// Never faults: an exception from the backup is logged as critical and returned as a
        /// failed result with an empty path.
        /// </summary>
        public static Task<StartupSafetyBackupResult> CreateBeforeUpdateBackupSafeAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    return CreateBeforeUpdateBackup();
                }
                catch (Exception ex)
                {
                    AppLogger.Critical("Startup safety backup crashed.", ex);

                    return StartupSafetyBackupResult.Fail(
                        message: "Backup prije update-a nije uspio zbog neočekivane greške.",
                        details: ex.Message,
                        backupPath: "");
                }
            });
        }

        /// <summary>
        /// Success with an empty BackupPath means nothing was copied; success with a path means a
        /// new copy exists.
        /// </summary>
        private static StartupSafetyBackupResult CreateBeforeUpdateBackup()
        {
            AppPaths.EnsureFolders();

            if (!File.Exists(AppPaths.DatabasePath))
            {
                AppLogger.Info("Startup safety backup skipped: database file does not exist yet.");

                return StartupSafetyBackupResult.Ok(
                    "Baza još ne postoji. Backup prije update-a nije potreban.",
                    "");
            }

            var dbInfo = new FileInfo(AppPaths.DatabasePath);

            if (!dbInfo.Exists || dbInfo.Length <= 0)
            {
                AppLogger.Warning("Startup safety backup skipped: database file exists but is empty.");

                return StartupSafetyBackupResult.Ok(
                    "Baza je prazna. Backup prije update-a preskočen.",
                    "");
            }

            var version = GetAppVersion();
            var markerPath = Path.Combine(AppPaths.BackupsFolder, "before_update_state.txt");
            var state = version + "|" + dbInfo.Length + "|" + dbInfo.LastWriteTimeUtc.ToString("O");

            // The marker is compared trimmed and ignoring case; without a marker the copy always
            // goes ahead.
            if (File.Exists(markerPath))
            {
                var lastState = File.ReadAllText(markerPath).Trim();

                if (string.Equals(lastState, state, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("Startup safety backup skipped: already created for this app/database state.");

                    return StartupSafetyBackupResult.Ok(
                        "Backup prije update-a već postoji za ovu verziju/stanje baze.",
                        "");
                }
            }

            var beforeUpdateFolder = Path.Combine(AppPaths.BackupsFolder, "BeforeUpdate");
            Directory.CreateDirectory(beforeUpdateFolder);

            var safeVersion = Sanitize(version);
            // Local time to the second; a second backup with the same name makes the copy below
            // throw, since overwrite is off, and that ends in a failed result.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var backupPath = Path.Combine(beforeUpdateFolder, $"jallezo_before_update_v{safeVersion}_{timestamp}.db");

            try
            {
                // Empties Microsoft.Data.Sqlite's connection pools, closing idle pooled
                // connections before the file is copied.
                SqliteConnection.ClearAllPools();

                File.Copy(AppPaths.DatabasePath, backupPath, overwrite: false);

                // Write-ahead log and shared-memory files go beside the copy under matching names,
                // so data still held in the -wal file stays with it; a failure here is only
                // logged.
                CopySidecarIfExists(AppPaths.DatabasePath + "-wal", backupPath + "-wal");
                CopySidecarIfExists(AppPaths.DatabasePath + "-shm", backupPath + "-shm");

                // Written only after the main copy succeeds, so a failed attempt is tried again on
                // the next start.
                File.WriteAllText(markerPath, state);

                AppLogger.Info("Startup safety backup created: " + backupPath);

                // Cleanup errors are logged inside and never change the returned result.
                DeleteOldBeforeUpdateBackups(beforeUpdateFolder, keepLast: 20);

                return StartupSafetyBackupResult.Ok(
                    "Backup prije update-a je napravljen.",
                    backupPath);
            }
            catch (Exception ex)
            {
                // The result keeps the attempted path, which may name a partial or absent file.
                AppLogger.Critical("Startup safety backup failed. App should not continue with database warmup/update.", ex);

                return StartupSafetyBackupResult.Fail(
                    message: "Nije moguće napraviti sigurnosni backup baze prije update-a.",
                    details: ex.Message,
                    backupPath: backupPath);
            }
        }

        private static void CopySidecarIfExists(string source, string target)
        {
            try
            {
                if (File.Exists(source))
                    File.Copy(source, target, overwrite: false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Failed to copy SQLite sidecar file: " + source + ". Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the newest keepLast copies by creation time, never fewer than one, and deletes the
        /// rest with their -wal and -shm files; e.g. 23 copies with keepLast 20 lose the three
        /// oldest.
        /// </summary>
        private static void DeleteOldBeforeUpdateBackups(string folder, int keepLast)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return;

                var dir = new DirectoryInfo(folder);

                var dbFiles = dir
                    .EnumerateFiles("jallezo_before_update_*.db", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(x => x.CreationTimeUtc)
                    .ToList();

                var excessFiles = dbFiles.Skip(Math.Max(1, keepLast)).ToList();

                foreach (var file in excessFiles)
                {
                    TryDelete(file.FullName);
                    TryDelete(file.FullName + "-wal");
                    TryDelete(file.FullName + "-shm");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Before-update backup cleanup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Errors are swallowed so that one locked file does not stop the remaining deletions.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static string GetAppVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private static string Sanitize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unknown";

            var invalid = Path.GetInvalidFileNameChars();

            foreach (var ch in invalid)
                value = value.Replace(ch, '_');

            return value.Trim().Replace(" ", "_");
        }
    }

    /// <summary>
    /// Details is filled only by Fail, with the exception message.
    /// </summary>
    public sealed class StartupSafetyBackupResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; } = "";
        public string Details { get; private set; } = "";
        public string BackupPath { get; private set; } = "";

        public static StartupSafetyBackupResult Ok(string message, string backupPath)
        {
            return new StartupSafetyBackupResult
            {
                Success = true,
                Message = message,
                BackupPath = backupPath
            };
        }

        public static StartupSafetyBackupResult Fail(string message, string details, string backupPath)
        {
            return new StartupSafetyBackupResult
            {
                Success = false,
                Message = message,
                Details = details,
                BackupPath = backupPath
            };
        }
    }
}
