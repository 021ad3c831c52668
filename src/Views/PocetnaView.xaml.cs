/*
 * Fills the start screen with totals of clients, vehicles and work orders, and with a license card
 * built from the locally stored license state. RefreshAsync runs the counter queries first and
 * then the license card. The card does not use the database, so it is drawn even when the counters
 * fail or are skipped by the _isLoading guard. The card's look switches between two fixed styles,
 * Pro and Basic, by tier. Every failure is logged and turns into neutral placeholder values
 * instead of an error dialog.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Views
{
    public partial class PocetnaView : UserControl
    {
        /// <summary>
        /// Guards only the counter queries against overlapping refreshes; the license card has no
        /// such guard.
        /// </summary>
        private bool _isLoading;
        private bool _hasLoadedInitialData;

        public PocetnaView()
        {
            InitializeComponent();
            Loaded += PocetnaView_Loaded;
        }

        private async void PocetnaView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_hasLoadedInitialData)
                return;

            _hasLoadedInitialData = true;

            await RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            await UcitajBrojaceAsync();
            UcitajLicencu();
        }

        private async Task UcitajBrojaceAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The three counts are awaited one after another on one context, because a
                // DbContext does not allow concurrent operations.
                using var db = new BazaKontekst();

                var brojKlijenata = await db.Klijenti
                    .AsNoTracking()
                    .CountAsync();

                var brojVozila = await db.Vozila
                    .AsNoTracking()
                    .CountAsync();

                var brojNaloga = await db.RadniNalozi
                    .AsNoTracking()
                    .CountAsync();

                TxtUkupnoKlijenata.Text = brojKlijenata.ToString();
                TxtUkupnoVozila.Text = brojVozila.ToString();
                TxtUkupnoNaloga.Text = brojNaloga.ToString();

                stopwatch.Stop();
                AppLogger.Info($"Pocetna counters loaded: klijenti={brojKlijenata}, vozila={brojVozila}, nalozi={brojNaloga} in {stopwatch.ElapsedMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load pocetna counters.", ex);
                // All three counters fall back to "0" together, even if only a later query failed.
                TxtUkupnoKlijenata.Text = "0";
                TxtUkupnoVozila.Text = "0";
                TxtUkupnoNaloga.Text = "0";
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void UcitajLicencu()
        {
            try
            {
                var state = LocalLicenseStore.LoadState();

                // No saved state or a blank key shows the Basic look with dashes in place of plan,
                // duration and expiry.
                if (state == null || string.IsNullOrWhiteSpace(state.LicenseKey))
                {
                    PrimijeniBasicIzgled();

                    TxtLicencaPlan.Text = "-";
                    TxtLicencaTrajanje.Text = "Trajanje: -";
                    TxtLicencaVaziDo.Text = "Važi do: -";

                    AppLogger.Info("Pocetna license card loaded: no local license.");
                    return;
                }

                // A blank tier is treated as Basic. Any other value is shown trimmed but otherwise
                // as stored.
                var tier = string.IsNullOrWhiteSpace(state.LicenseTier)
                    ? "Basic"
                    : state.LicenseTier.Trim();

                // Duration prefers BillingCycle, then PlanName, then "-". For example, a blank
                // cycle with PlanName " X " gives "Trajanje: X".
                var trajanje = string.IsNullOrWhiteSpace(state.BillingCycle)
                    ? (!string.IsNullOrWhiteSpace(state.PlanName) ? state.PlanName.Trim() : "-")
                    : state.BillingCycle.Trim();

                // The match ignores case, so "pro" selects the Pro look while the label still
                // shows "pro".
                if (string.Equals(tier, "Pro", StringComparison.OrdinalIgnoreCase))
                {
                    PrimijeniProIzgled();
                }
                else
                {
                    PrimijeniBasicIzgled();
                }

                TxtLicencaPlan.Text = tier;
                TxtLicencaTrajanje.Text = "Trajanje: " + trajanje;

                if (state.ExpiresAtUtc.HasValue)
                {
                    // The stored UTC expiry is converted to local time before formatting, so the
                    // shown day can differ from the UTC date near midnight.
                    TxtLicencaVaziDo.Text = "Važi do: " + state.ExpiresAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy");
                }
                else
                {
                    TxtLicencaVaziDo.Text = "Važi do: -";
                }

                AppLogger.Info($"Pocetna license card loaded: tier={tier}, billing={trajanje}.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load pocetna license card.", ex);
                // Resets to the Basic look so a failed reload does not leave an earlier Pro
                // styling on screen.
                PrimijeniBasicIzgled();
                TxtLicencaPlan.Text = "-";
                TxtLicencaTrajanje.Text = "Trajanje: -";
                TxtLicencaVaziDo.Text = "Važi do: -";
            }
        }

        /// <summary>
        /// Sets every styled element of the card. PrimijeniBasicIzgled sets the same set of
        /// properties, so switching either way leaves nothing over from the previous style.
        /// </summary>
        private void PrimijeniProIzgled()
        {
            PremiumRibbon.Visibility = Visibility.Visible;

            LicenseCardBorder.BorderBrush = BrushFrom("#8C6A24");
            LicenseCardShadow.Color = ColorFrom("#E1B24A");
            LicenseCardShadow.Opacity = 0.24;

            LicenseBadgeOuter.BorderBrush = BrushFrom("#B88A2A");
            LicenseBadgeShadow.Color = ColorFrom("#F0C45C");
            LicenseBadgeShadow.Opacity = 0.34;

            LicenseMiniPill.Background = BrushFrom("#3B2A08");
            LicenseMiniPill.BorderBrush = BrushFrom("#9B7A28");

            TxtLicencaIkona.Text = "✦";
            TxtLicencaIkona.Foreground = BrushFrom("#FFD86A");

            TxtLicencaMiniPill.Text = "PRO";
            TxtLicencaMiniPill.Foreground = BrushFrom("#FFE08A");

            TxtLicencaLabel.Foreground = BrushFrom("#B89A52");
            TxtLicencaPlan.Foreground = BrushFrom("#FFD86A");
            TxtLicencaTrajanje.Foreground = BrushFrom("#E7D3A0");
            TxtLicencaVaziDo.Foreground = BrushFrom("#F1E5C7");
        }

        private void PrimijeniBasicIzgled()
        {
            PremiumRibbon.Visibility = Visibility.Collapsed;

            LicenseCardBorder.BorderBrush = BrushFrom("#5E6670");
            LicenseCardShadow.Color = ColorFrom("#AEB7C2");
            LicenseCardShadow.Opacity = 0.12;

            LicenseBadgeOuter.BorderBrush = BrushFrom("#7A8591");
            LicenseBadgeShadow.Color = ColorFrom("#D3D9E0");
            LicenseBadgeShadow.Opacity = 0.18;

            LicenseMiniPill.Background = BrushFrom("#232A33");
            LicenseMiniPill.BorderBrush = BrushFrom("#6C7682");

            TxtLicencaIkona.Text = "✧";
            TxtLicencaIkona.Foreground = BrushFrom("#DCE2EA");

            TxtLicencaMiniPill.Text = "BASIC";
            TxtLicencaMiniPill.Foreground = BrushFrom("#E9EEF5");

            TxtLicencaLabel.Foreground = BrushFrom("#9FAAB7");
            TxtLicencaPlan.Foreground = BrushFrom("#E4EAF2");
            TxtLicencaTrajanje.Foreground = BrushFrom("#C8D0DA");
            TxtLicencaVaziDo.Foreground = BrushFrom("#E9EEF4");
        }

        private SolidColorBrush BrushFrom(string hex)
        {
            var brush = new SolidColorBrush(ColorFrom(hex));
            // A frozen brush cannot be changed and needs no change tracking. A new brush is built
            // on every call, so none is shared between elements.
            if (brush.CanFreeze)
                brush.Freeze();
            return brush;
        }

        private Color ColorFrom(string hex)
        {
            // ColorConverter parses the "#RRGGBB" strings used here. A string it cannot parse
            // makes it throw, and in UcitajLicencu that lands in the catch.
            return (Color)ColorConverter.ConvertFromString(hex);
        }
    }
}
