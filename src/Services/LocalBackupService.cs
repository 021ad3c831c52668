/*
 * Makes zipped snapshots of the application's SQLite database on a worker thread, skipping the
 * work when the file's size and last-write time match those recorded after the previous backup.
 * CreateBackupAsync copies the live database with SQLite's online backup API into a throwaway work
 * folder, writes a JSON manifest beside it, and zips that folder into the backups folder. It then
 * records the fingerprint in a state file and prunes older archives. Pooled SQLite connections are
 * cleared at several points so that no handle held by this process blocks zipping or deletion, and
 * both zip creation and work-folder deletion are retried with growing pauses.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Jallezo.Wpf.Services;

public sealed class LocalBackupService
{
    /// <summary>
    /// Number of newest archives kept by default; passing zero or less to CreateBackupAsync turns
    /// pruning off.
    /// </summary>
    private const int DefaultKeepLastBackups = 10;

    /// <summary>
    /// The whole job runs on the thread pool. force bypasses the unchanged-database check. reason
    /// is sanitized for the file name but stored as given in the manifest. A skip comes back as a
    /// result, while errors from copying or zipping surface as exceptions from the task.
    /// </summary>
    public Task<BackupResult> CreateBackupAsync(
        string reason = "manual",
        int keepLastBackups = DefaultKeepLastBackups,
        bool force = false)
    {
        return Task.Run(() =>
        {
            AppPaths.EnsureFolders();

            if (!File.Exists(AppPaths.DatabasePath))
            {
                return BackupResult.CreateSkipped("Database file was not found.");
            }

            // Releases connections this process keeps pooled before the file is measured and
            // copied.
            SqliteConnection.ClearAllPools();
            var databaseFile = new FileInfo(AppPaths.DatabasePath);
            // The fingerprint is taken from the live file before copying, and its write time goes
            // into both the manifest and the saved state.
            var currentFingerprint = DatabaseFingerprint.FromFile(databaseFile);

            // A skip needs a readable state file, a still-existing last archive and an exact match
            // of size and UTC write time; any difference triggers a new backup.
            if (!force && IsSameAsLastBackup(currentFingerprint))
            {
                return BackupResult.CreateSkipped("Database has not changed since last backup.");
            }

            var safeReason = SanitizeFileName(reason);
            // Two runs in the same second with the same reason get the same name, and
            // CreateZipWithRetry then deletes the earlier archive before writing.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // A null, empty or whitespace-only reason sanitizes to empty, which drops the suffix.
            var zipFileName = string.IsNullOrWhiteSpace(safeReason)
                ? $"Jallezo_Backup_{timestamp}.zip"
                : $"Jallezo_Backup_{timestamp}_{safeReason}.zip";

            var zipPath = Path.Combine(AppPaths.BackupsFolder, zipFileName);
            // A GUID-named folder per run keeps concurrent runs from sharing work files; the
            // finally block removes it whether or not zipping succeeded.
            var tempFolder = Path.Combine(
                AppPaths.TempFolder,
                "BackupWork",
                Guid.NewGuid().ToString("N")
            );

            Directory.CreateDirectory(tempFolder);

            try
            {
                var tempDatabasePath = Path.Combine(tempFolder, "jallezo.db");
                var manifestPath = Path.Combine(tempFolder, "backup-info.json");

                // The online backup API yields a consistent copy of the database, unlike a raw
                // file copy that could catch a write half-way.
                CreateSqliteBackup(AppPaths.DatabasePath, tempDatabasePath);

                // Критично:
                // Backup создается через ОТДЕЛЬНЫЙ SQLite connection.
                // После завершения Backup нужно закрыть все SQLite pooled-соединения,
                // иначе Windows может продолжить держать файл Backup и не дать удалить старый backup.
                SqliteConnection.ClearAllPools();

                var tempDb = new FileInfo(tempDatabasePath);

                // OriginalDatabaseSizeBytes is the size of the copied file, not of the
                // fingerprint, and is 0 if the copy is missing.
                var manifest = new
                {
                    Application = "Jallezo",
                    CreatedAt = DateTime.Now,
                    CreatedAtUtc = DateTime.UtcNow,
                    Reason = reason,
                    DatabaseFile = "jallezo.db",
                    OriginalDatabaseSizeBytes = tempDb.Exists ? tempDb.Length : 0L,
                    OriginalDatabaseLastWriteUtc = currentFingerprint.LastWriteUtc,
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    AppFolder = AppPaths.AppFolder
                };

                File.WriteAllText(
                    manifestPath,
                    JsonSerializer.Serialize(
                        manifest,
                        new JsonSerializerOptions
                        {
                            WriteIndented = true
                        }
                    )
                );

                // The archive holds jallezo.db and backup-info.json at its root, because
                // includeBaseDirectory is false.
                CreateZipWithRetry(tempFolder, zipPath);

                // State is written only after the zip exists, so a failed zip never marks the
                // database as backed up. The new archive has the latest write time, so pruning
                // with any positive count keeps it.
                SaveBackupState(currentFingerprint, zipPath);
                CleanupOldBackups(keepLastBackups);

                return BackupResult.CreateSuccess(zipPath);
            }
            finally
            {
                // Закрываем еще раз на случай, если ZipFile/DirectoryDelete держит временный файл.
                SqliteConnection.ClearAllPools();
                // This call swallows its own errors, so a stuck work folder never replaces the
                // result or an exception from the try block.
                DeleteDirectoryWithRetry(tempFolder);
            }
        });
    }

    /// <summary>
    /// Pooling is off on both connections so their file handles are released when they are closed
    /// and disposed.
    /// </summary>
    private static void CreateSqliteBackup(string sourceDatabasePath, string destinationDatabasePath)
    {
        // Path.Combine built this path from a folder, so the directory name is not null.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationDatabasePath)!);

        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourceDatabasePath,
            Pooling = false
        };

        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = destinationDatabasePath,
            Pooling = false
        };

        using var sourceConnection = new SqliteConnection(sourceBuilder.ToString());
        using var destinationConnection = new SqliteConnection(destinationBuilder.ToString());

        sourceConnection.Open();
        destinationConnection.Open();

        sourceConnection.BackupDatabase(destinationConnection);

        destinationConnection.Close();
        sourceConnection.Close();

        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Any failure, such as an unreadable file, bad JSON or a null result, yields false, so a
    /// broken state file leads to a fresh backup rather than a skip.
    /// </summary>
    private static bool IsSameAsLastBackup(DatabaseFingerprint currentFingerprint)
    {
        try
        {
            if (!File.Exists(AppPaths.BackupStatePath))
            {
                return false;
            }

            var stateJson = File.ReadAllText(AppPaths.BackupStatePath);
            var state = JsonSerializer.Deserialize<BackupState>(stateJson);

            if (state == null)
            {
                return false;
            }

            // If the last archive was deleted by hand, a new backup is made even though the
            // database is unchanged.
            return File.Exists(state.LastBackupPath) &&
                   state.DatabaseSizeBytes == currentFingerprint.SizeBytes &&
                   state.DatabaseLastWriteUtc == currentFingerprint.LastWriteUtc;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Write errors are ignored; the only effect is that the next run cannot skip and creates
    /// another archive.
    /// </summary>
    private static void SaveBackupState(DatabaseFingerprint fingerprint, string backupPath)
    {
        try
        {
            var state = new BackupState
            {
                LastBackupPath = backupPath,
                LastBackupCreatedUtc = DateTime.UtcNow,
                DatabaseSizeBytes = fingerprint.SizeBytes,
                DatabaseLastWriteUtc = fingerprint.LastWriteUtc
            };

            var json = JsonSerializer.Serialize(
                state,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }
            );

            File.WriteAllText(AppPaths.BackupStatePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Up to five attempts. After an IOException or UnauthorizedAccessException on attempts 1 to 4,
    /// pools are cleared and the thread waits 200, 400, 600, then 800 ms. The filters let the fifth
    /// attempt's exception propagate to the caller.
    /// </summary>
    private static void CreateZipWithRetry(string sourceDirectory, string destinationZipPath)
    {
        const int maxAttempts = 5;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // CreateFromDirectory throws if the target exists, so a partial zip from a failed
                // attempt, or a same-named archive, is removed first.
                if (File.Exists(destinationZipPath))
                {
                    File.Delete(destinationZipPath);
                }

                ZipFile.CreateFromDirectory(
                    sourceDirectory,
                    destinationZipPath,
                    CompressionLevel.Optimal,
                    includeBaseDirectory: false
                );

                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                SqliteConnection.ClearAllPools();
                Thread.Sleep(200 * attempt);
            }
            catch (UnauthorizedAccessException) when (attempt < maxAttempts)
            {
                SqliteConnection.ClearAllPools();
                Thread.Sleep(200 * attempt);
            }
        }

        ZipFile.CreateFromDirectory(
            sourceDirectory,
            destinationZipPath,
            CompressionLevel.Optimal,
            includeBaseDirectory: false
        );
    }

    /// <summary>
    /// Deletes every Jallezo_Backup_*.zip beyond the newest keepLastBackups by last write time; for
    /// example, keep 10 with 13 archives deletes the 3 oldest. Other files in the folder are not
    /// touched, and a file that cannot be deleted is skipped.
    /// </summary>
    private static void CleanupOldBackups(int keepLastBackups)
    {
        if (keepLastBackups <= 0)
        {
            return;
        }

        var directory = new DirectoryInfo(AppPaths.BackupsFolder);

        if (!directory.Exists)
        {
            return;
        }

        var oldFiles = directory
            .EnumerateFiles("Jallezo_Backup_*.zip")
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .Skip(keepLastBackups)
            .ToList();

        foreach (var file in oldFiles)
        {
            try
            {
                file.Delete();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Five attempts, sleeping 150, 300, 450, 600 and 750 ms after each failure, including the last
    /// one, then giving up silently.
    /// </summary>
    private static void DeleteDirectoryWithRetry(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return;
        }

        const int maxAttempts = 5;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, recursive: true);
                }

                return;
            }
            catch
            {
                Thread.Sleep(150 * attempt);
            }
        }
    }

    /// <summary>
    /// Example: "daily run?" has its invalid '?' replaced, giving "daily run_", then spaces become
    /// underscores, giving "daily_run_".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return value.Trim().Replace(" ", "_");
    }

    /// <summary>
    /// A missing file gives size 0 and DateTime.MinValue.
    /// </summary>
    private sealed class DatabaseFingerprint
    {
        public long SizeBytes { get; set; }
        public DateTime LastWriteUtc { get; set; }

        public static DatabaseFingerprint FromFile(FileInfo file)
        {
            // FileInfo caches its attributes, so they are refreshed before being read.
            file.Refresh();

            return new DatabaseFingerprint
            {
                SizeBytes = file.Exists ? file.Length : 0,
                LastWriteUtc = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue
            };
        }
    }

    /// <summary>
    /// LastBackupCreatedUtc is written but never consulted by IsSameAsLastBackup.
    /// </summary>
    private sealed class BackupState
    {
        public string LastBackupPath { get; set; } = "";
        public DateTime LastBackupCreatedUtc { get; set; }
        public long DatabaseSizeBytes { get; set; }
        public DateTime DatabaseLastWriteUtc { get; set; }
    }
}

/// <summary>
/// The two factories always set exactly one of Success and IsSkipped.
/// </summary>
public sealed class BackupResult
{
    public bool Success { get; private set; }
    public bool IsSkipped { get; private set; }
    public string Message { get; private set; } = "";
    public string? BackupPath { get; private set; }

    public static BackupResult CreateSuccess(string backupPath)
    {
        return new BackupResult
        {
            Success = true,
            IsSkipped = false,
            BackupPath = backupPath,
            Message = "Backup created successfully."
        };
    }

    public static BackupResult CreateSkipped(string message)
    {
        return new BackupResult
        {
            Success = false,
            IsSkipped = true,
            BackupPath = null,
            Message = message
        };
    }
}
