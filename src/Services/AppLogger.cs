/*
 * Appends timestamped lines to one log file per day and can bundle recent logs into a ZIP for
 * support. Every level method funnels into Write, which builds the line and appends under a shared
 * lock. ReadCurrentLogSafe reads under the same lock. None of the writing or reading paths throws
 * to the caller. Any failure leaves the log unchanged, or gives back an empty string when reading.
 * ExportLogsToZip and DeleteOldLogs choose files by last-write time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Jallezo.Wpf.Services;

public static class AppLogger
{
    /// <summary>
    /// Serialises appends and reads within this process; it does not coordinate with other
    /// processes writing the same file.
    /// </summary>
    private static readonly object LockObject = new();

    /// <summary>
    /// Recomputed on each access from the local date, so a write after midnight goes to the next
    /// day's jallezo_yyyyMMdd.log file.
    /// </summary>
    public static string CurrentLogPath => Path.Combine(AppPaths.LogsFolder, $"jallezo_{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warning(string message)
    {
        Write("WARN", message);
    }

    public static void Error(string message, Exception? exception = null)
    {
        Write("ERROR", message, exception);
    }

    public static void Critical(string message, Exception? exception = null)
    {
        Write("CRITICAL", message, exception);
    }

    /// <summary>
    /// Builds the archive in the app temp folder unless a folder is given, and returns the full ZIP
    /// path. Unlike the logging methods, exceptions here reach the caller.
    /// </summary>
    public static string ExportLogsToZip(string? targetFolder = null, int keepLastDays = 14)
    {
        AppPaths.EnsureFolders();

        var outputFolder = string.IsNullOrWhiteSpace(targetFolder)
            ? AppPaths.TempFolder
            : targetFolder;

        Directory.CreateDirectory(outputFolder);

        var zipPath = Path.Combine(outputFolder, $"Jallezo_Logs_{Environment.MachineName}_{DateTime.Now:yyyyMMdd_HHmmss}.zip");

        // The name is unique only to the second, so an existing archive from the same second is
        // removed before the archive is created in Create mode.
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // A keepLastDays value below 1 is treated as 1; for example, 0 selects only files written
        // in the last 24 hours.
        var cutoff = DateTime.Now.AddDays(-Math.Max(1, keepLastDays));

        var logDir = new DirectoryInfo(AppPaths.LogsFolder);

        // Only top-level .log files count, newest first, and the list is fixed here so the count
        // written below matches the entries added.
        var selectedFiles = logDir
            .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
            .Where(x => x.LastWriteTime >= cutoff)
            .OrderByDescending(x => x.LastWriteTime)
            .ToList();

        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var file in selectedFiles)
            {
                zip.CreateEntryFromFile(file.FullName, file.Name, CompressionLevel.Optimal);
            }

            var info = new StringBuilder();
            info.AppendLine("Jallezo log export");
            info.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            info.AppendLine("Machine: " + Environment.MachineName);
            info.AppendLine("OS: " + MachineService.GetOsName());
            info.AppendLine("Machine ID: " + MachineService.GetMachineId());
            info.AppendLine("Log folder: " + AppPaths.LogsFolder);
            info.AppendLine($"Included log files: {selectedFiles.Count}");

            // Added after the log files as the last entry; the writer and stream close before the
            // archive is disposed.
            var infoEntry = zip.CreateEntry("support-info.txt", CompressionLevel.Optimal);
            using var stream = infoEntry.Open();
            using var writer = new StreamWriter(stream, Encoding.UTF8);
            writer.Write(info.ToString());
        }

        // Logged after the archive is closed, so this line lands in the live log, not in the
        // export.
        Info("Logs exported to ZIP: " + zipPath);
        return zipPath;
    }

    public static void DeleteOldLogs(int keepDays = 30)
    {
        try
        {
            AppPaths.EnsureFolders();

            // Unlike the export, a value below 1 here resets to the 30-day default instead of 1.
            if (keepDays < 1)
                keepDays = 30;

            var cutoff = DateTime.Now.AddDays(-keepDays);
            var files = new DirectoryInfo(AppPaths.LogsFolder)
                .EnumerateFiles("*.log", SearchOption.TopDirectoryOnly)
                .Where(x => x.LastWriteTime < cutoff)
                .ToList();

            // A file that cannot be deleted, for example because it is locked, is skipped. The
            // count logged afterwards is the number of files selected, not the number actually
            // removed.
            foreach (var file in files)
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }

            if (files.Count > 0)
                Info($"Old logs cleanup finished. Deleted: {files.Count}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns an empty string both when today's file does not exist yet and when reading fails, so
    /// callers cannot tell these two cases apart.
    /// </summary>
    public static string ReadCurrentLogSafe()
    {
        try
        {
            AppPaths.EnsureFolders();

            if (!File.Exists(CurrentLogPath))
                return "";

            lock (LockObject)
            {
                return File.ReadAllText(CurrentLogPath);
            }
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds the line with timestamp, level and process ID. If an exception is given, its full
    /// ToString text follows on the next lines. Any I/O error is swallowed so that logging never
    /// breaks the caller.
    /// </summary>
    private static void Write(string level, string message, Exception? exception = null)
    {
        try
        {
            AppPaths.EnsureFolders();

            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " +
                       $"[{level}] " +
                       $"[PID:{Environment.ProcessId}] " +
                       message;

            lock (LockObject)
            {
                File.AppendAllText(CurrentLogPath, line + Environment.NewLine);

                if (exception != null)
                {
                    File.AppendAllText(CurrentLogPath, exception + Environment.NewLine);
                }
            }
        }
        catch
        {
        }
    }
}
