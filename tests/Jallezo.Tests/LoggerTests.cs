/*
 * Writes a log line, exports the logs to a fresh temporary folder and reads the zip back, checking
 * that it holds the current log file and a support-info text.
 */
using System.IO.Compression;
using Jallezo.Wpf.Services;
using Xunit;

namespace Jallezo.Tests;

public class LoggerTests
{
    [Fact]
    public void SupportExport_PacksRecentLogs_AndNamesTheLicenceMachineId()
    {
        AppLogger.Info("Log export test line.");
        var target = Path.Combine(Path.GetTempPath(), "jallezo-tests", "export-" + Guid.NewGuid().ToString("N"));

        var zipPath = AppLogger.ExportLogsToZip(target);

        using var zip = ZipFile.OpenRead(zipPath);
        // The zip entry is named after the current log file, so the line just written must be
        // inside it.
        var log = zip.GetEntry(Path.GetFileName(AppLogger.CurrentLogPath));
        Assert.NotNull(log);
        using (var reader = new StreamReader(log.Open()))
            Assert.Contains("Log export test line.", reader.ReadToEnd());

        var info = zip.GetEntry("support-info.txt");
        Assert.NotNull(info);
        using (var reader = new StreamReader(info.Open()))
            Assert.Contains("Included log files: 1", reader.ReadToEnd());

        // The support text shows the same machine ID that the licence and backup calls send.
        Assert.Contains("Machine ID: " + MachineService.GetMachineId(), AppInfoService.GetSupportInfoText());
    }
}
