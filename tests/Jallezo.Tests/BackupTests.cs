/*
 * xUnit tests of the local ZIP backup and the startup safety backup, run against the app's own
 * database through BazaKontekst and the folders in AppPaths. Each test first writes a client so
 * that the database file exists and holds data. They check that unchanged data skips a backup
 * unless it is forced, that a change still held in the WAL counts as a change, that only the
 * newest local backups are kept, and that without a database both services skip.
 */
using System.IO.Compression;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Jallezo.Tests;

public class BackupTests
{
    private static async Task ZapisiUBazuAsync(string ime)
    {
        using var db = new BazaKontekst();
        db.Klijenti.Add(new Klijent { ImePrezime = ime });
        await db.SaveChangesAsync();

        // The pooled connections stay open, as in the app, so the write may still sit in
        // jallezo.db-wal until something clears the pools.
    }

    /// <summary>
    /// Local backups are found by their file-name pattern in the backups folder.
    /// </summary>
    private static string[] LokalniBackupi() =>
        Directory.GetFiles(AppPaths.BackupsFolder, "Jallezo_Backup_*.zip");

    [Fact]
    public async Task LocalBackup_ZipsDatabase_SkipsUnchanged_ForceMakesOne()
    {
        await ZapisiUBazuAsync("Backup klijent");
        var service = new LocalBackupService();

        // force: true makes a backup even when nothing has changed, which gives the later calls a
        // baseline.
        var prvi = await service.CreateBackupAsync("test", force: true);
        Assert.True(prvi.Success);

        using (var zip = ZipFile.OpenRead(prvi.BackupPath!))
        {
            Assert.Contains(zip.Entries, x => x.FullName == "jallezo.db");
            Assert.Contains(zip.Entries, x => x.FullName == "backup-info.json");
        }

        var drugi = await service.CreateBackupAsync("test");
        // A skipped backup also reports Success as false, so callers have to check IsSkipped to
        // tell a skip from a failure.
        Assert.True(drugi.IsSkipped);
        Assert.False(drugi.Success);

        var treci = await service.CreateBackupAsync("forced", force: true);
        Assert.True(treci.Success);
        Assert.True(File.Exists(treci.BackupPath));
    }

    [Fact]
    public async Task LocalBackup_SeesAChangeStillInTheWal()
    {
        await ZapisiUBazuAsync("Prva sesija");
        var service = new LocalBackupService();
        // This forced backup records the state of the first write.
        Assert.True((await service.CreateBackupAsync("app-close", force: true)).Success);

        await ZapisiUBazuAsync("Druga sesija");
        // The new client may exist only in the WAL file. The backup must still see it as a change
        // and succeed; the message argument is shown if it does not.
        var nakonIzmjene = await service.CreateBackupAsync("app-close");
        Assert.True(nakonIzmjene.Success, nakonIzmjene.Message);

        // With no write since the last backup, the same reason is now skipped.
        var bezIzmjene = await service.CreateBackupAsync("app-close");
        Assert.True(bezIzmjene.IsSkipped);
    }

    [Fact]
    public async Task LocalBackup_KeepsOnlyTheNewest()
    {
        await ZapisiUBazuAsync("Rotacija");
        var service = new LocalBackupService();

        foreach (var razlog in new[] { "a", "b", "c" })
        {
            // Three forced backups run with a limit of two, so the oldest is removed. The 20 ms
            // pause gives each backup a later time than the one before.
            Assert.True((await service.CreateBackupAsync(razlog, keepLastBackups: 2, force: true)).Success);
            await Task.Delay(20);
        }

        var ostali = LokalniBackupi();
        Assert.Equal(2, ostali.Length);
        // The survivor with the reason "c" is found by its file-name ending, which carries the
        // reason.
        Assert.Contains(ostali, x => x.EndsWith("_c.zip"));
    }

    [Fact]
    public async Task SafetyBackup_CopiesOncePerAppVersionAndDatabaseState()
    {
        await ZapisiUBazuAsync("Prije update-a");
        SqliteConnection.ClearAllPools(); // the app runs it at start, before the database is opened
        // Deleting the recorded state makes the first call below see a new version and database
        // state, so it copies the database.
        File.Delete(Path.Combine(AppPaths.BackupsFolder, "before_update_state.txt"));

        var prvi = await StartupSafetyBackupService.CreateBeforeUpdateBackupSafeAsync();
        Assert.True(prvi.Success);
        Assert.True(File.Exists(prvi.BackupPath));
        // The safety copy has exactly the size of the database file, so it is a plain copy, not a
        // ZIP.
        Assert.Equal(new FileInfo(AppPaths.DatabasePath).Length, new FileInfo(prvi.BackupPath).Length);

        var drugi = await StartupSafetyBackupService.CreateBeforeUpdateBackupSafeAsync();
        Assert.True(drugi.Success);
        // With the same app version and database state, the second call succeeds but copies
        // nothing, which it reports as an empty path.
        Assert.Equal("", drugi.BackupPath);
    }

    [Fact]
    public async Task WithoutDatabase_BothBackupsSkip()
    {
        await ZapisiUBazuAsync("Postoji");

        // Inside TestSetup.WithoutDatabaseAsync, the local backup is skipped even when forced. The
        // safety backup succeeds without a copy, shown by its empty path.
        await TestSetup.WithoutDatabaseAsync(async () =>
        {
            var local = await new LocalBackupService().CreateBackupAsync("no-db", force: true);
            Assert.True(local.IsSkipped);

            var safety = await StartupSafetyBackupService.CreateBeforeUpdateBackupSafeAsync();
            Assert.True(safety.Success);
            Assert.Equal("", safety.BackupPath);
        });
    }
}
