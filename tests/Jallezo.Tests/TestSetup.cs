using System.Runtime.CompilerServices;
using Jallezo.Wpf.Services;
using Microsoft.Data.Sqlite;
using Xunit;

// Every test shares one app folder per run (AppPaths, LocalLicenseStore and BazaKontekst are
// process-wide), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jallezo.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh temporary folder before any
    /// app code reads it, so no test touches a user's data.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "jallezo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        AppPaths.EnsureFolders();
    }

    /// <summary>
    /// Runs the action while jallezo.db is moved aside, then puts it back.
    /// </summary>
    internal static async Task WithoutDatabaseAsync(Func<Task> action)
    {
        SqliteConnection.ClearAllPools();
        var aside = AppPaths.DatabasePath + ".aside";
        var had = File.Exists(AppPaths.DatabasePath);

        if (had)
            File.Move(AppPaths.DatabasePath, aside, overwrite: true);

        try
        {
            await action();
        }
        finally
        {
            if (had)
                File.Move(aside, AppPaths.DatabasePath, overwrite: true);
        }
    }
}
