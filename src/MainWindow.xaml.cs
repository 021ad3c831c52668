/*
 * The main shell window. It keeps one instance of each content view for its whole life and swaps
 * them into SadrzajHost when the sidebar buttons are clicked. The first time a view is shown, its
 * own Loaded handler loads its data; on every later visit, this window calls the view's
 * RefreshAsync. When the window loads, it shows the start view and then checks for an update,
 * offering the download page if one is found. The support button exports the logs to a ZIP and
 * shows where it was saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Services;
using Jallezo.Wpf.Views;

namespace Jallezo.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The views are created once, with the window, so switching between them reuses the same
        /// instances and whatever they hold.
        /// </summary>
        private readonly PocetnaView _pocetnaView = new();
        private readonly KlijentiView _klijentiView = new();
        private readonly VozilaView _vozilaView = new();
        private readonly RadniNaloziView _radniNaloziView = new();
        private readonly WebUnosiView _webUnosiView = new();

        /// <summary>
        /// Views already shown once. Their own Loaded handler loads them the first time only, so
        /// every later visit refreshes them here.
        /// </summary>
        private readonly HashSet<UserControl> _prikazaniViewovi = new();

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The start view goes up first so the window is usable while the update check is still
            // awaited.
            PrikaziPocetnu();
            await ProvjeriAzuriranjeAsync();
        }

        /// <summary>
        /// The returned task is discarded, so the caller returns at once and a failure inside
        /// RefreshAsync is not observed here.
        /// </summary>
        public void PrikaziPocetnu() => _ = PrikaziAsync(_pocetnaView, "Početna", _pocetnaView.RefreshAsync);

        public void PrikaziKlijente() => _ = PrikaziAsync(_klijentiView, "Klijenti", _klijentiView.RefreshAsync);

        public void PrikaziVozila() => _ = PrikaziAsync(_vozilaView, "Vozila", _vozilaView.RefreshAsync);

        /// <summary>
        /// The header and content are set before any await, so the switch shows at once and the
        /// refresh fills in afterwards.
        /// </summary>
        private async Task PrikaziAsync(UserControl view, string naslov, Func<Task> refreshAsync)
        {
            TxtNaslov.Text = naslov;
            SadrzajHost.Content = view;

            // HashSet.Add returns false only when the view is already in the set. Example: the
            // first click on Klijenti adds the view and skips the refresh; the second click finds
            // it in the set and awaits RefreshAsync.
            if (!_prikazaniViewovi.Add(view))
                await refreshAsync();
        }

        private void BtnPocetna_Click(object sender, RoutedEventArgs e) => PrikaziPocetnu();

        private void BtnKlijenti_Click(object sender, RoutedEventArgs e) => PrikaziKlijente();

        private void BtnVozila_Click(object sender, RoutedEventArgs e) => PrikaziVozila();

        private void BtnRadniNalozi_Click(object sender, RoutedEventArgs e) =>
            _ = PrikaziAsync(_radniNaloziView, "Radni nalozi", _radniNaloziView.RefreshAsync);

        private void BtnWebUnosi_Click(object sender, RoutedEventArgs e) =>
            _ = PrikaziAsync(_webUnosiView, "Web unosi", _webUnosiView.RefreshAsync);

        private void BtnBrziPregled_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner keeps the modal window above the main window. ShowDialog blocks until
            // the window closes.
            var window = new BrziPregledWindow
            {
                Owner = this
            };

            window.ShowDialog();
        }

        private void BtnPodrska_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var zipPath = AppLogger.ExportLogsToZip();

                JallezoMessageBoxCompat.Show(
                    "Pošalji ovaj ZIP podršci:\n" + zipPath + "\n\n" + AppInfoService.GetSupportInfoText(),
                    "Podrška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // If the export fails, the error is logged and the user is given the path of the
                // current log file instead of a ZIP.
                AppLogger.Error("Failed to export logs for support.", ex);

                JallezoMessageBoxCompat.Show(
                    "Logovi se nisu mogli izvesti.\n\nLog fajl:\n" + AppLogger.CurrentLogPath,
                    "Podrška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async Task ProvjeriAzuriranjeAsync()
        {
            var result = await AppUpdateCheckService.CheckForUpdateSafeAsync();

            // A failed check and a check that finds no newer version both end here without telling
            // the user.
            if (!result.Success || !result.UpdateAvailable)
                return;

            AppLogger.Info($"Update available: {result.CurrentVersion} -> {result.LatestVersion}.");

            var dialog = new UpdateAvailableDialog(result.CurrentVersion, result.LatestVersion, result.ReleaseNotes)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool, so both false and null stop here. A missing
            // download URL also stops here, even when the user accepted the update.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(result.DownloadUrl))
                return;

            try
            {
                // UseShellExecute must be true for a URL to open in the default handler. On .NET
                // Core it defaults to false, and starting a URL without it fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = result.DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to open update download page.", ex);

                JallezoMessageBoxCompat.Show(
                    "Stranica za preuzimanje se nije mogla otvoriti.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
