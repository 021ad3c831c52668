/*
 * Lists the client records stored through BazaKontekst, filters them in memory from a search box,
 * opens the add/edit dialog, and deletes a client only when no vehicle or work order points to it.
 * UcitajAsync pulls every row into _sviKlijenti once per refresh. Filtriraj then rebinds the grid
 * from that cached list, so typing never hits the database. RefreshAsync always runs both steps in
 * that order. The load, the dialog results and a finished delete all end in RefreshAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Views
{
    public partial class KlijentiView : UserControl
    {
        /// <summary>
        /// Full, unfiltered result of the last load, ordered by ImePrezime. It is replaced, not
        /// mutated, so a grid bound to the old list keeps it until Filtriraj rebinds.
        /// </summary>
        private List<Klijent> _sviKlijenti = new();
        /// <summary>
        /// Stops a second load from starting while one is still awaiting the database, for example
        /// on a quick double click of refresh.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Loaded fires again each time the control is re-attached to the visual tree, so this flag
        /// limits the automatic load to the first time.
        /// </summary>
        private bool _hasLoadedInitialData;

        public KlijentiView()
        {
            InitializeComponent();
            Loaded += KlijentiView_Loaded;
        }

        private async void KlijentiView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_hasLoadedInitialData)
                return;

            _hasLoadedInitialData = true;
            await RefreshAsync();
        }

        public async Task RefreshAsync()
        {
            // If a load is already running, UcitajAsync returns at once and the filter is applied
            // to the list that is still cached.
            await UcitajAsync();
            Filtriraj();
        }

        private async Task UcitajAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                using var db = new BazaKontekst();
                _sviKlijenti = await db.Klijenti
                    .AsNoTracking()
                    .OrderBy(x => x.ImePrezime)
                    .ToListAsync();

                stopwatch.Stop();
                AppLogger.Info($"Klijenti loaded: {_sviKlijenti.Count} rows in {stopwatch.ElapsedMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load klijenti.", ex);
                JallezoMessageBoxCompat.Show("Greška pri učitavanju klijenata.\n\nDetalji su zapisani u log fajlu.", "Jallezo", MessageBoxButton.OK, MessageBoxImage.Error);
                // Falls back to an empty list so the grid shows no rows instead of stale or
                // partial data.
                _sviKlijenti = new List<Klijent>();
            }
            finally
            {
                // Clears the wait cursor on success and on failure alike, and releases the guard
                // so later refreshes can run.
                Mouse.OverrideCursor = null;
                _isLoading = false;
            }
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            Filtriraj();
        }

        private void BtnTrazi_Click(object sender, RoutedEventArgs e)
        {
            Filtriraj();
        }

        private void Filtriraj()
        {
            // The search text is lower-cased and trimmed once, and each field is lower-cased the
            // same way, so the match ignores case. For example, "  ANA " becomes "ana" and matches
            // a name containing "Ivana".
            var filter = (TxtPretraga.Text ?? "").ToLower().Trim();

            // Empty or whitespace-only search text shows the whole cached list.
            if (string.IsNullOrWhiteSpace(filter))
            {
                DgvKlijenti.ItemsSource = _sviKlijenti;
                return;
            }

            // Substring match over name, phone, email and address. A client is kept if any one
            // field contains the text, and null fields count as empty.
            var filtrirani = _sviKlijenti.Where(k =>
                (k.ImePrezime ?? "").ToLower().Contains(filter) ||
                (k.Telefon ?? "").ToLower().Contains(filter) ||
                (k.Email ?? "").ToLower().Contains(filter) ||
                (k.Adresa ?? "").ToLower().Contains(filter)
            ).ToList();

            DgvKlijenti.ItemsSource = filtrirani;
        }

        private async void BtnNoviKlijent_Click(object sender, RoutedEventArgs e)
        {
            var window = new DodajKlijentaWindow
            {
                Owner = Window.GetWindow(this)
            };

            // ShowDialog blocks until the dialog closes. Only a true result triggers a reload, so
            // a cancelled or closed dialog leaves the grid as it is.
            var rezultat = window.ShowDialog();

            if (rezultat == true)
            {
                await RefreshAsync();
            }
        }

        private async void BtnUrediKlijenta_Click(object sender, RoutedEventArgs e)
        {
            var klijent = DgvKlijenti.SelectedItem as Klijent;

            if (klijent == null)
            {
                JallezoMessageBoxCompat.Show("Odaberi klijenta koji želiš urediti.", "Jallezo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Passes only the Id, so the dialog works from its own copy of the record rather than
            // the untracked grid item.
            var window = new DodajKlijentaWindow(klijent.Id)
            {
                Owner = Window.GetWindow(this)
            };

            var rezultat = window.ShowDialog();

            if (rezultat == true)
            {
                await RefreshAsync();
            }
        }

        private async void BtnObrisiKlijenta_Click(object sender, RoutedEventArgs e)
        {
            await ObrisiSelektovanogAsync();
        }

        private async Task ObrisiSelektovanogAsync()
        {
            if (DgvKlijenti.SelectedItem is not Klijent klijent)
            {
                JallezoMessageBoxCompat.Show("Odaberi klijenta kojeg želiš obrisati.", "Jallezo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var odgovor = JallezoMessageBoxCompat.Show(
                $"Da li ste sigurni da želite obrisati klijenta '{klijent.ImePrezime}'?",
                "Potvrda brisanja",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Anything other than an explicit Yes, including closing the box, cancels the delete.
            if (odgovor != MessageBoxResult.Yes)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                using var db = new BazaKontekst();

                var entity = await db.Klijenti
                    .Include(x => x.Vozila)
                    .FirstOrDefaultAsync(x => x.Id == klijent.Id);

                // The row was already removed elsewhere, so reloading brings the grid in line with
                // the database.
                if (entity == null)
                {
                    await RefreshAsync();
                    return;
                }

                // Both relations are checked with separate existence queries, and either one
                // blocks the delete before Remove is reached.
                var imaVozila = await db.Vozila.AnyAsync(v => v.KlijentId == entity.Id);
                var imaNaloga = await db.RadniNalozi.AnyAsync(r => r.KlijentId == entity.Id);

                if (imaVozila || imaNaloga)
                {
                    JallezoMessageBoxCompat.Show(
                        "Klijent se ne može obrisati jer ima povezana vozila ili radne naloge.",
                        "Brisanje nije dozvoljeno",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                db.Klijenti.Remove(entity);
                await db.SaveChangesAsync();
                // The reload runs inside the try, while the wait cursor is set. UcitajAsync
                // catches its own errors and clears the cursor itself.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to delete klijent.", ex);
                JallezoMessageBoxCompat.Show("Greška pri brisanju klijenta.\n\nDetalji su zapisani u log fajlu.", "Jallezo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
