/*
 * Backs the vehicle list screen: it reads every vehicle once into an in-memory list of flat grid
 * rows, then filters that list locally whenever the search text changes. `_svaVozila` is the cache
 * shared by loading and filtering, so `RefreshAsync` always loads first and filters second. Add
 * and edit open a modal dialog and reload only when it reports success. Delete reads the vehicle
 * again, refuses while any work order points at it, then saves and reloads.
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
    public partial class VozilaView : UserControl
    {
        /// <summary>
        /// Blocks overlapping loads. A second call while one is running returns at once, and the
        /// caller then filters the rows that are already cached.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// `Loaded` can fire again when the control is put back into the visual tree, so this flag
        /// limits the automatic load to the first time.
        /// </summary>
        private bool _hasLoadedInitialData;

        /// <summary>
        /// Holds the full, unfiltered result of the last load. Filtering always starts from this
        /// list, never from the grid's current rows.
        /// </summary>
        private List<VoziloGridItem> _svaVozila = new();

        public VozilaView()
        {
            InitializeComponent();
            TxtPretraga.Text = "";
            Loaded += VozilaView_Loaded;
        }

        private async void VozilaView_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the await, so a repeat `Loaded` during the first load cannot
            // start another one.
            if (_hasLoadedInitialData)
                return;

            _hasLoadedInitialData = true;
            await RefreshAsync();
        }

        /// <summary>
        /// Keeps the current search text applied after a reload, so a filtered view stays filtered.
        /// </summary>
        public async Task RefreshAsync()
        {
            await UcitajIzBazeAsync();
            PrikaziPodatke(TxtPretraga.Text);
        }

        private async Task UcitajIzBazeAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Each load uses its own context, which is disposed when the method ends.
                using var db = new BazaKontekst();

                // The projection turns empty or whitespace text into "-", so a blank Marka "  "
                // shows as "-". Sorting runs on these projected values, so "-" sorts together with
                // real makes.
                var rezultat = await db.Vozila
                    .AsNoTracking()
                    .Include(v => v.Klijent)
                    .Select(v => new VoziloGridItem
                    {
                        Id = v.Id,
                        Marka = string.IsNullOrWhiteSpace(v.Marka) ? "-" : v.Marka,
                        Model = string.IsNullOrWhiteSpace(v.Model) ? "-" : v.Model,
                        Godiste = v.Godiste,
                        Registracija = string.IsNullOrWhiteSpace(v.Registracija) ? "-" : v.Registracija,
                        BrojSasije = string.IsNullOrWhiteSpace(v.BrojSasije) ? "-" : v.BrojSasije,
                        Kilometraza = v.Kilometraza,
                        Klijent = (v.Klijent != null && !string.IsNullOrWhiteSpace(v.Klijent.ImePrezime))
                                    ? v.Klijent.ImePrezime
                                    : "-"
                    })
                    .OrderBy(v => v.Marka)
                    .ThenBy(v => v.Model)
                    .ToListAsync();

                // The cache is replaced only after the query has succeeded.
                _svaVozila = rezultat;

                stopwatch.Stop();
                AppLogger.Info($"Vozila loaded: {_svaVozila.Count} rows in {stopwatch.ElapsedMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load vozila.", ex);
                JallezoMessageBoxCompat.Show(
                    "Greška pri učitavanju vozila iz baze.\n\nDetalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // After a failure the grid shows no rows instead of stale ones.
                _svaVozila = [];
            }
            finally
            {
                // Runs on success and on error alike. Without resetting `_isLoading` here, one
                // failed load would block every later load.
                Mouse.OverrideCursor = null;
                _isLoading = false;
            }
        }

        /// <summary>
        /// Matches a case-insensitive substring in five text columns; Godiste and Kilometraza are
        /// not searched. For example, " zg " becomes "zg" and matches a Registracija of "ZG-123".
        /// Empty or whitespace input shows every row.
        /// </summary>
        private void PrikaziPodatke(string filter = "")
        {
            IEnumerable<VoziloGridItem> filtrirana = _svaVozila;

            if (!string.IsNullOrWhiteSpace(filter))
            {
                string f = filter.Trim().ToLower();

                filtrirana = filtrirana.Where(x =>
                    (x.Marka ?? "").ToLower().Contains(f) ||
                    (x.Model ?? "").ToLower().Contains(f) ||
                    (x.Registracija ?? "").ToLower().Contains(f) ||
                    (x.BrojSasije ?? "").ToLower().Contains(f) ||
                    (x.Klijent ?? "").ToLower().Contains(f)
                );
            }

            // Gives the grid a new materialised list each time rather than a lazy query.
            DgvVozila.ItemsSource = filtrirana.ToList();
        }

        private async void BtnDodaj_Click(object sender, RoutedEventArgs e)
        {
            var prozor = new DodajVoziloWindow
            {
                Owner = Window.GetWindow(this)
            };

            // `ShowDialog` blocks until the dialog closes. Only a true result triggers a reload,
            // so cancelling leaves the list untouched.
            bool? rezultat = prozor.ShowDialog();

            if (rezultat == true)
            {
                await RefreshAsync();
            }
        }

        private async void BtnUredi_Click(object sender, RoutedEventArgs e)
        {
            // `SelectedItem` is null when no row is selected, which also fails this pattern.
            if (DgvVozila.SelectedItem is not VoziloGridItem vozilo)
            {
                JallezoMessageBoxCompat.Show(
                    "Odaberi vozilo koje želiš urediti.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Passes the selected row's Id to the dialog, unlike the parameterless form used for
            // adding.
            var prozor = new DodajVoziloWindow(vozilo.Id)
            {
                Owner = Window.GetWindow(this)
            };

            bool? rezultat = prozor.ShowDialog();

            if (rezultat == true)
            {
                await RefreshAsync();
            }
        }

        private async void BtnObrisi_Click(object sender, RoutedEventArgs e)
        {
            await ObrisiSelektovanoAsync();
        }

        private async Task ObrisiSelektovanoAsync()
        {
            if (DgvVozila.SelectedItem is not VoziloGridItem vozilo)
            {
                JallezoMessageBoxCompat.Show(
                    "Odaberi vozilo koje želiš obrisati.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var potvrda = JallezoMessageBoxCompat.Show(
                $"Da li ste sigurni da želite obrisati vozilo '{vozilo.Marka} {vozilo.Model}'?",
                "Potvrda brisanja",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (potvrda != MessageBoxResult.Yes)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                using var db = new BazaKontekst();

                // Loaded with tracking, unlike the list query, so `Remove` can act on this
                // instance.
                var entity = await db.Vozila
                    .FirstOrDefaultAsync(x => x.Id == vozilo.Id);

                // The row was deleted elsewhere after the last load. Reloading drops it from the
                // grid.
                if (entity == null)
                {
                    await RefreshAsync();
                    return;
                }

                // The check runs before the removal. The early return below still passes through
                // `finally`, which restores the cursor.
                bool imaRadneNaloge = await db.RadniNalozi.AnyAsync(r => r.VoziloId == entity.Id);
                if (imaRadneNaloge)
                {
                    JallezoMessageBoxCompat.Show(
                        "Vozilo se ne može obrisati jer ima povezane radne naloge.",
                        "Brisanje nije dozvoljeno",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // `Remove` only marks the entity; nothing is written until `SaveChangesAsync`.
                db.Vozila.Remove(entity);
                await db.SaveChangesAsync();

                // Load errors during this reload are caught and reported by the loader itself, not
                // by the delete handler below.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                // Catches failures in the lookup, the work-order check and the save.
                AppLogger.Error("Failed to delete vozilo.", ex);
                JallezoMessageBoxCompat.Show(
                    "Greška pri brisanju vozila.\n\nDetalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void BtnOsvjezi_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void BtnTrazi_Click(object sender, RoutedEventArgs e)
        {
            // Filters the cached list without querying the database, so this button and typing
            // both give the same result.
            PrikaziPodatke(TxtPretraga.Text);
        }

        private void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke. This stays cheap because only the in-memory list is
            // filtered.
            PrikaziPodatke(TxtPretraga.Text);
        }
    }

    /// <summary>
    /// A flat, read-only row for the grid. The loader replaces blank text with "-", so the
    /// empty-string defaults apply only to rows created elsewhere.
    /// </summary>
    public class VoziloGridItem
    {
        public int Id { get; set; }
        public string Marka { get; set; } = "";
        public string Model { get; set; } = "";
        public int Godiste { get; set; }
        public string Registracija { get; set; } = "";
        public string BrojSasije { get; set; } = "";
        public int Kilometraza { get; set; }
        public string Klijent { get; set; } = "";
    }
}
