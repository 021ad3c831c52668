/*
 * Starts the WPF application: it logs machine details, loads settings and the theme, and takes a
 * safety backup, stopping startup if that backup fails. It then checks the saved license online
 * and opens either the main window or the license window. If the online check throws, the app
 * falls back to an offline grace period counted from the last successful validation. Three global
 * handlers log unhandled exceptions from the UI dispatcher, the app domain and unobserved tasks,
 * and their dialogs go through one guarded method so only one shows at a time. On exit, the app
 * attempts a local backup according to settings, and prefers that file for a server upload when
 * the upload is due; a successful upload stores its time in the shared static Settings.
 */
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Jallezo.Wpf.Views;
using System.Windows;
using System.Windows.Threading;

namespace Jallezo.Wpf
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Days after LastValidatedUtc during which the app still opens when online validation
        /// throws. For example, a validation at 10:00 on day 1 allows offline use up to and
        /// including 10:00 on day 4, because the check is now &lt;= graceUntil.
        /// </summary>
        private const int OfflineGraceDays = 3;

        /// <summary>
        /// Guards _isShowingErrorMessage, because error dialogs can be requested from the
        /// app-domain handler on a non-UI thread as well as from the dispatcher.
        /// </summary>
        private static readonly object ErrorMessageLock = new();
        private static bool _isShowingErrorMessage;

        /// <summary>
        /// Begins as a default instance, so OnExit can read backup settings even if startup failed
        /// before Load. It is replaced during startup and changed again by a successful server
        /// upload on exit.
        /// </summary>
        public static AppSettings Settings { get; private set; } = new();

        public App()
        {
            // Registered in the constructor so the handlers are in place before the startup
            // handler runs.
            RegisterGlobalExceptionHandlers();
        }

        private void RegisterGlobalExceptionHandlers()
        {
            DispatcherUnhandledException +=
                App_DispatcherUnhandledException;

            AppDomain.CurrentDomain.UnhandledException +=
                CurrentDomain_UnhandledException;

            TaskScheduler.UnobservedTaskException +=
                TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// Uses async void because it is an event handler. The catch keeps any failure in the
        /// sequence from escaping; without it, an exception after an await would surface on the
        /// dispatcher as an unhandled exception.
        /// </summary>
        private async void Application_Startup(
            object sender,
            StartupEventArgs e)
        {
            try
            {
                // Called before the first log line and before settings are loaded.
                AppPaths.EnsureFolders();

                AppLogger.Info("============================================================");
                AppLogger.Info("Jallezo application starting.");
                AppLogger.Info($"Machine: {Environment.MachineName}");
                AppLogger.Info($"OS: {MachineService.GetOsName()}");
                AppLogger.Info($"Machine ID: {MachineService.GetMachineId()}");

                // Replaces the default Settings instance; the log lines below read Backup and
                // Cloud values from this loaded instance.
                Settings = AppSettingsService.Load();

                AppLogger.DeleteOldLogs(30);
                AppLogger.Info(
                    $"Settings loaded. Backup enabled: {Settings.Backup.Enabled}, Backup on exit: {Settings.Backup.BackupOnExit}, Keep last: {Settings.Backup.KeepLastBackups}");
                AppLogger.Info(
                    $"Server backup settings loaded. Enabled: {Settings.Cloud.CloudBackupEnabled}, Provider: {Settings.Cloud.Provider}, Every days: {Settings.Cloud.BackupEveryDays}, Last: {Settings.Cloud.LastCloudBackupUtc?.ToString("O") ?? "-"}");

                AppearanceService.ApplyTheme(AppearanceService.Load());

                // Runs before any license check, so a failed safety backup ends startup without
                // opening any window.
                var safetyBackup = await StartupSafetyBackupService.CreateBeforeUpdateBackupSafeAsync();

                if (!safetyBackup.Success)
                {
                    AppLogger.Critical("Startup stopped: safety backup failed. " + safetyBackup.Details);

                    ShowSafeErrorMessage(
                        "Jallezo startup greška",
                        safetyBackup.Message + "\n\n" + safetyBackup.Details + "\n\n" +
                        "Log fajl:\n" + AppLogger.CurrentLogPath);

                    // Shutdown raises OnExit, so the exit backup and upload logic still runs with
                    // the loaded settings. The return keeps StartApplicationAsync from being
                    // reached.
                    Shutdown();
                    return;
                }

                await StartApplicationAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Critical("Fatal startup error.", ex);

                ShowSafeErrorMessage(
                    "Jallezo startup greška",
                    "Aplikacija se nije mogla pokrenuti.\n\n" +
                    "Detalji su zapisani u log fajlu:\n" +
                    AppLogger.CurrentLogPath);

                // If Load itself threw, Settings is still the default instance, and OnExit works
                // from those defaults.
                Shutdown();
            }
        }

        private async Task StartApplicationAsync()
        {
            // A null state or a blank key opens the license window without any network call.
            var savedState = LocalLicenseStore.LoadState();

            if (savedState == null ||
                string.IsNullOrWhiteSpace(savedState.LicenseKey))
            {
                AppLogger.Warning("No saved license found. Opening license window.");
                OpenLicenseWindow();
                return;
            }

            try
            {
                AppLogger.Info("Validating saved license online.");

                var licenseService = new LicenseService();
                // Only an exception leads to the offline grace path. A null or invalid result
                // clears the store at once, with no grace.
                var result = await licenseService.ValidateAsync(savedState.LicenseKey);

                if (result == null || !result.Valid)
                {
                    AppLogger.Warning("License validation failed. Clearing local license state.");
                    LocalLicenseStore.Clear();
                    OpenLicenseWindow();
                    return;
                }

                // Each field takes the server value first, then the saved value, then an empty
                // string. For example, if the server returns a null CompanyName, the saved name is
                // kept. ExpiresAtUtc has no empty fallback and stays null when both sources are
                // null. Setting LastValidatedUtc to now restarts the grace window.
                var updatedState = new LocalLicenseState
                {
                    LicenseKey = savedState.LicenseKey,
                    LastValidatedUtc = DateTime.UtcNow,
                    CompanyName = result.CompanyName ?? savedState.CompanyName ?? "",
                    ClientName = result.ClientName ?? savedState.ClientName ?? "",
                    PlanName = result.PlanName ?? savedState.PlanName ?? "",
                    LicenseTier = result.LicenseTier ?? savedState.LicenseTier ?? "",
                    BillingCycle = result.BillingCycle ?? savedState.BillingCycle ?? "",
                    ExpiresAtUtc = result.ExpiresAtUtc ?? savedState.ExpiresAtUtc,
                    ServiceName = result.ServiceName ?? savedState.ServiceName ?? "",
                    ServiceAddress = result.ServiceAddress ?? savedState.ServiceAddress ?? "",
                    ServiceCity = result.ServiceCity ?? savedState.ServiceCity ?? "",
                    ServicePhone = result.ServicePhone ?? savedState.ServicePhone ?? "",
                    ServiceEmail = result.ServiceEmail ?? savedState.ServiceEmail ?? "",
                    Jib = result.Jib ?? savedState.Jib ?? "",
                    Mbs = result.Mbs ?? savedState.Mbs ?? "",
                    PdvNumber = result.PdvNumber ?? savedState.PdvNumber ?? ""
                };

                // This saved LastValidatedUtc is the timestamp the catch branch later uses for the
                // grace period.
                LocalLicenseStore.SaveState(updatedState);

                AppLogger.Info("License validated successfully. Opening main window.");
                OpenMainWindow();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Online license validation failed.", ex);

                // This is the timestamp from before the current attempt. DateTime.MinValue is
                // treated as never validated, so no grace is given.
                var lastValidated = savedState.LastValidatedUtc;
                var now = DateTime.UtcNow;
                var graceUntil = lastValidated.AddDays(OfflineGraceDays);

                if (lastValidated != DateTime.MinValue && now <= graceUntil)
                {
                    AppLogger.Warning(
                        $"Using offline grace period. Last validated: {lastValidated:O}, grace until: {graceUntil:O}");

                    OpenMainWindow();
                    return;
                }

                // Once grace has run out, the saved state is removed, so the next launch also goes
                // straight to the license window.
                LocalLicenseStore.Clear();

                MessageBox.Show(
                    "Licenca se nije mogla potvrditi online, a offline grace period je istekao.\n\n" +
                    "Potrebna je ponovna aktivacija.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                OpenLicenseWindow();
            }
        }

        /// <summary>
        /// Both window openers set Application.MainWindow before calling Show, so the newly shown
        /// window becomes the application's main window.
        /// </summary>
        private void OpenLicenseWindow()
        {
            var window = new LicenseWindow();
            MainWindow = window;
            window.Show();
        }

        private void OpenMainWindow()
        {
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        private void App_DispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            AppLogger.Critical(
                "Unhandled UI exception caught by DispatcherUnhandledException.",
                e.Exception);

            ShowSafeErrorMessage(
                "Jallezo greška",
                "Desila se neočekivana greška u aplikaciji.\n\n" +
                "Aplikacija će pokušati nastaviti sa radom.\n" +
                "Ako se problem ponovi, pošalji log fajl podršci.\n\n" +
                "Log fajl:\n" +
                AppLogger.CurrentLogPath);

            // Marking the exception handled keeps the application running after the dialog, as the
            // message tells the user.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so this can be null and is logged as such.
            var exception = e.ExceptionObject as Exception;

            AppLogger.Critical(
                $"Unhandled application domain exception. IsTerminating={e.IsTerminating}",
                exception);

            try
            {
                // This event can fire on any thread, so the dialog is marshalled to the UI thread.
                // The empty catch drops any failure of that call, since the process may already be
                // terminating.
                Dispatcher.Invoke(() =>
                {
                    ShowSafeErrorMessage(
                        "Jallezo kritična greška",
                        "Desila se kritična greška.\n\n" +
                        "Ako se aplikacija zatvori, podaci ostaju u lokalnoj bazi i backup sistemu.\n\n" +
                        "Log fajl:\n" +
                        AppLogger.CurrentLogPath);
                });
            }
            catch
            {
            }
        }

        private void TaskScheduler_UnobservedTaskException(
            object? sender,
            UnobservedTaskExceptionEventArgs e)
        {
            AppLogger.Critical(
                "Unobserved background task exception.",
                e.Exception);

            // Marks the exception as observed after logging it, so the runtime treats it as
            // handled.
            e.SetObserved();
        }

        private static void ShowSafeErrorMessage(string title, string message)
        {
            // Only the caller that set the flag may clear it. A caller that returned early because
            // another dialog was open must not reset the flag while that dialog is still showing.
            bool ownsFlag = false;

            try
            {
                lock (ErrorMessageLock)
                {
                    if (_isShowingErrorMessage)
                    {
                        return;
                    }

                    _isShowingErrorMessage = true;
                    ownsFlag = true;
                }

                // Shown outside the lock so other threads never wait on it while the dialog is
                // open; they see the flag and return. MessageBox.Show pumps messages, so a
                // dispatcher exception raised during the dialog on the same thread finds the flag
                // set and shows nothing. Any exception from Show is swallowed by the empty catch.
                MessageBox.Show(
                    message,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
            finally
            {
                if (ownsFlag)
                {
                    lock (ErrorMessageLock)
                    {
                        _isShowingErrorMessage = false;
                    }
                }
            }
        }

        /// <summary>
        /// The backup runs before the upload so the upload can prefer the file just created.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            AppLogger.Info("Application exit started.");

            string? shutdownBackupPath = TryCreateShutdownBackup();
            TryUploadServerBackup(shutdownBackupPath);

            AppLogger.Info("Jallezo application exited.");
            AppLogger.Info("============================================================");

            base.OnExit(e);
        }

        /// <summary>
        /// Returns a path only when a backup was actually created. Disabled settings, a skipped or
        /// unsuccessful result, or a thrown exception all return null.
        /// </summary>
        private static string? TryCreateShutdownBackup()
        {
            try
            {
                if (!Settings.Backup.Enabled)
                {
                    AppLogger.Info("Backup skipped: backup system is disabled in settings.");
                    return null;
                }

                if (!Settings.Backup.BackupOnExit)
                {
                    AppLogger.Info("Backup skipped: backup on exit is disabled in settings.");
                    return null;
                }

                AppLogger.Info("Checking if backup is needed on application close.");

                AppPaths.EnsureFolders();
                var backupService = new LocalBackupService();
                // Blocks until the backup finishes. force is true only when smart backup is off;
                // with smart backup on, the service may report the backup as skipped.
                var backupResult = backupService
                    .CreateBackupAsync(
                        "app-close",
                        Settings.Backup.KeepLastBackups,
                        force: !Settings.Backup.SmartBackupEnabled)
                    .GetAwaiter()
                    .GetResult();

                // IsSkipped is checked before Success, so a skipped result is logged as a skip and
                // never treated as a created backup.
                if (backupResult.IsSkipped)
                {
                    AppLogger.Info("Backup skipped: " + backupResult.Message);
                    return null;
                }

                if (backupResult.Success)
                {
                    AppLogger.Info("Backup created successfully: " + backupResult.BackupPath);
                    return backupResult.BackupPath;
                }

                AppLogger.Warning("Backup finished without success: " + backupResult.Message);
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Backup on application close failed.", ex);
                return null;
            }
        }

        private static void TryUploadServerBackup(string? preferredBackupPath)
        {
            try
            {
                var serverBackupService = new ServerBackupService();

                // The due check comes first, so no local backup is looked up when an upload is not
                // due.
                if (!serverBackupService.IsServerBackupDue(Settings))
                {
                    AppLogger.Info("Server backup skipped: not due or not configured.");
                    return;
                }

                var backupPath = preferredBackupPath;

                // Falls back to the newest existing local backup when no backup was created during
                // this exit.
                if (string.IsNullOrWhiteSpace(backupPath))
                {
                    backupPath = serverBackupService.FindLatestLocalBackup();
                }

                if (string.IsNullOrWhiteSpace(backupPath))
                {
                    AppLogger.Warning("Server backup skipped: no local backup file found.");
                    return;
                }

                // Run off the UI thread: its awaits would otherwise wait for the dispatcher that
                // this blocking call holds.
                var uploadResult = Task.Run(() => serverBackupService
                    .UploadBackupAsync(
                        backupPath,
                        Settings,
                        "scheduled-7-days"))
                    .GetAwaiter()
                    .GetResult();

                // A skipped or failed upload returns before the timestamp below, so
                // LastCloudBackupUtc changes only after a successful upload.
                if (uploadResult.IsSkipped)
                {
                    AppLogger.Info("Server backup skipped: " + uploadResult.Message);
                    return;
                }

                if (!uploadResult.Success)
                {
                    AppLogger.Warning("Server backup failed: " + uploadResult.Message);
                    return;
                }

                // Updates the shared Settings in memory and then persists it, so the new timestamp
                // survives to the next launch.
                Settings.Cloud.LastCloudBackupUtc = DateTime.UtcNow;
                AppSettingsService.Save(Settings);

                AppLogger.Info("Server backup uploaded successfully. Server file: " + uploadResult.ServerFileName);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Server backup on application close failed.", ex);
            }
        }
    }
}
