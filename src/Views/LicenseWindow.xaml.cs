/*
 * Asks the license service to activate a typed key. On a valid answer it stores the returned
 * license details locally, opens the main window and closes itself. It prefills the key from
 * LocalLicenseStore. A missing answer, an invalid result or an exception is shown in TxtStatus,
 * and the window stays open for another try.
 */
using System;
using System.Windows;
using Jallezo.Wpf.Services;

namespace Jallezo.Wpf.Views
{
    public partial class LicenseWindow : Window
    {
        private readonly LicenseService _licenseService = new();

        public LicenseWindow()
        {
            InitializeComponent();
            TxtLicenseKey.Text = LocalLicenseStore.Load();
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding spaces are trimmed, so the key that is sent and saved has none.
            var key = TxtLicenseKey.Text.Trim();

            if (string.IsNullOrWhiteSpace(key))
            {
                TxtStatus.Text = "Unesi licencni ključ.";
                return;
            }

            try
            {
                // Disables the clicked button while the server call is pending, so the same key
                // cannot be submitted twice at once.
                if (sender is FrameworkElement fe)
                    fe.IsEnabled = false;

                TxtStatus.Text = "Provjera licence u toku...";

                var result = await _licenseService.ActivateAsync(key);

                if (result == null)
                {
                    TxtStatus.Text = "Server nije vratio odgovor.";
                    return;
                }

                if (!result.Valid)
                {
                    TxtStatus.Text = result.Message;
                    return;
                }

                // Null fields from the server are stored as empty strings, while ExpiresAtUtc
                // keeps a null meaning no expiry. LastValidatedUtc records when this activation
                // succeeded.
                var state = new Jallezo.Wpf.Models.LocalLicenseState
                {
                    LicenseKey = key,
                    LastValidatedUtc = DateTime.UtcNow,
                    CompanyName = result.CompanyName ?? "",
                    ClientName = result.ClientName ?? "",
                    PlanName = result.PlanName ?? "",
                    LicenseTier = result.LicenseTier ?? "",
                    BillingCycle = result.BillingCycle ?? "",
                    ExpiresAtUtc = result.ExpiresAtUtc,
                    ServiceName = result.ServiceName ?? "",
                    ServiceAddress = result.ServiceAddress ?? "",
                    ServiceCity = result.ServiceCity ?? "",
                    ServicePhone = result.ServicePhone ?? "",
                    ServiceEmail = result.ServiceEmail ?? "",
                    Jib = result.Jib ?? "",
                    Mbs = result.Mbs ?? "",
                    PdvNumber = result.PdvNumber ?? ""
                };

                LocalLicenseStore.SaveState(state);

                TxtStatus.Text = "Licenca uspješno aktivirana.";

                // The main window is shown before this one closes, so the application always has a
                // window open during the handover.
                var mainWindow = new MainWindow();
                mainWindow.Show();
                Close();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = ex.Message;
            }
            finally
            {
                // Also runs on the success path after Close, and re-enables the button after any
                // failure.
                if (sender is FrameworkElement fe)
                    fe.IsEnabled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
