/*
 * Creates a new work order or edits a stored one in a modal window, with client, vehicle, mileage,
 * date, description, and lists of service and part line items. On Loaded, it reads all clients and
 * vehicles into memory; with an id it then fills the form from that order, otherwise it sets the
 * date to today. The client and vehicle combos filter and fill each other, and the shared _syncing
 * flag stops those programmatic changes from re-entering the handlers. Line items live in
 * in-memory lists bound to two grids, and totals are recomputed after every change. Saving
 * validates the input, writes the order header, replaces its line items and raises the vehicle's
 * stored mileage if the new value is higher, all in one fresh context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;

namespace Jallezo.Wpf.Views
{
    public partial class DodajRadniNalogWindow : Window
    {
        /// <summary>
        /// True while code itself changes combo selections; both SelectionChanged handlers return
        /// at once while it is set, so one combo updating the other does not bounce back.
        /// </summary>
        private bool _syncing = false;
        /// <summary>
        /// Keeps InitializeAsync from running twice if Loaded fires again while a load is still in
        /// progress.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Blocks a second save from Enter or the save button while one is running, and makes
        /// Cancel do nothing meanwhile.
        /// </summary>
        private bool _isSaving = false;

        /// <summary>
        /// Null means a new order; a value means the stored order with that id is edited, which
        /// changes both loading and saving.
        /// </summary>
        private int? _editId = null;

        /// <summary>
        /// Plain lists bound straight to the grids, so after any add or remove the grids are
        /// rebound through OsvjeziGridove to show the change.
        /// </summary>
        private readonly List<ServisStavka> servisi = new();
        private readonly List<DioStavka> dijelovi = new();

        /// <summary>
        /// Loaded once per window; vehicle filtering by client runs in memory against svaVozila,
        /// not against the database.
        /// </summary>
        private readonly List<Klijent> sviKlijenti = new();
        private readonly List<VoziloComboItem> svaVozila = new();

        public DodajRadniNalogWindow()
        {
            InitializeComponent();
            // Loading waits for Loaded, so the id constructor, which runs this one first and then
            // sets _editId, has its value in place before InitializeAsync reads it.
            Loaded += DodajRadniNalogWindow_Loaded;
        }

        public DodajRadniNalogWindow(int id) : this()
        {
            _editId = id;
        }

        /// <summary>
        /// Needs async void to be an event handler; InitializeAsync catches its own errors, so
        /// nothing escapes here.
        /// </summary>
        private async void DodajRadniNalogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // The inputs stay disabled while data loads, so a selection made mid-load cannot
                // trigger the combo handlers against half-filled lists.
                SetFormEnabled(false);

                await UcitajPodatkeAsync();

                if (_editId.HasValue)
                {
                    await UcitajPostojeciNalogAsync(_editId.Value);
                }
                else
                {
                    DpDatum.SelectedDate = DateTime.Today;
                }

                // Runs in both branches, so the grids and total label are bound even for a new
                // order with empty lists.
                OsvjeziGridove();

                sw.Stop();
                AppLogger.Info($"DodajRadniNalogWindow initialized in {sw.ElapsedMilliseconds} ms. EditMode={_editId.HasValue}.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to initialize DodajRadniNalogWindow.", ex);

                JallezoMessageBoxCompat.Show(
                    "Greška pri učitavanju forme radnog naloga.\n\n" +
                    "Detalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // On any load error the dialog ends with a false result instead of showing a
                // half-filled form.
                DialogResult = false;
                Close();
            }
            finally
            {
                // Runs even after Close, so the wait cursor is always cleared.
                SetFormEnabled(true);
                Mouse.OverrideCursor = null;
                _isLoading = false;
            }
        }

        /// <summary>
        /// Uses its own short-lived context; results are read without tracking because they are
        /// only shown.
        /// </summary>
        private async Task UcitajPodatkeAsync()
        {
            using var db = new BazaKontekst();

            var klijenti = await db.Klijenti
                .AsNoTracking()
                .OrderBy(x => x.ImePrezime)
                .ToListAsync();

            // Projects each vehicle into a flat combo item whose label joins make, model and
            // registration, e.g. make VW, model Golf and registration 123-A-456 give "VW Golf
            // [123-A-456]".
            var vozila = await db.Vozila
                .AsNoTracking()
                .Include(x => x.Klijent)
                .OrderBy(x => x.Marka)
                .ThenBy(x => x.Model)
                .Select(v => new VoziloComboItem
                {
                    Id = v.Id,
                    KlijentId = v.KlijentId,
                    Kilometraza = v.Kilometraza,
                    Display = $"{v.Marka} {v.Model} [{v.Registracija}]"
                })
                .ToListAsync();

            sviKlijenti.Clear();
            sviKlijenti.AddRange(klijenti);

            svaVozila.Clear();
            svaVozila.AddRange(vozila);

            // The list instance may be the same one as before, and WPF ignores setting a property
            // to its current value, so clearing first forces the combo to read the list again.
            CmbKlijent.ItemsSource = null;
            CmbKlijent.ItemsSource = sviKlijenti;
            CmbKlijent.DisplayMemberPath = "ImePrezime";
            CmbKlijent.SelectedValuePath = "Id";

            PostaviVozila(svaVozila);
        }

        private async Task UcitajPostojeciNalogAsync(int id)
        {
            using var db = new BazaKontekst();

            var nalog = await db.RadniNalozi
                .AsNoTracking()
                .Include(x => x.Servisi)
                .Include(x => x.Dijelovi)
                .FirstOrDefaultAsync(x => x.Id == id);

            // Deleted or unknown id: warn and close the dialog with false.
            if (nalog == null)
            {
                JallezoMessageBoxCompat.Show(
                    "Radni nalog nije pronađen.",
                    "Greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                DialogResult = false;
                Close();
                return;
            }

            try
            {
                // Set so that selecting the stored client does not run the client handler, which
                // would refilter vehicles and overwrite the mileage text.
                _syncing = true;

                CmbKlijent.SelectedValue = nalog.KlijentId;

                var voziloZaKlijenta = svaVozila
                    .Where(v => v.KlijentId == nalog.KlijentId)
                    .ToList();

                // Falls back to all vehicles when none in the cache belong to this client, so the
                // stored VoziloId can still be found and selected.
                PostaviVozila(voziloZaKlijenta.Count > 0 ? voziloZaKlijenta : svaVozila);

                CmbVozilo.SelectedValue = nalog.VoziloId;

                // Mileage comes from the order itself, not from the vehicle's current value.
                TxtKilometraza.Text = nalog.Kilometraza.ToString();
                TxtOpis.Text = nalog.Opis ?? "";
                DpDatum.SelectedDate = nalog.Datum;
            }
            finally
            {
                _syncing = false;
            }

            // Copies the stored items into new objects for the grid; their Id and RadniNalogId are
            // not reused on save, which writes fresh rows.
            servisi.Clear();
            servisi.AddRange(nalog.Servisi.Select(s => new ServisStavka
            {
                Id = s.Id,
                Naziv = s.Naziv,
                Sati = s.Sati,
                Cijena = s.Cijena,
                RadniNalogId = s.RadniNalogId
            }));

            dijelovi.Clear();
            dijelovi.AddRange(nalog.Dijelovi.Select(d => new DioStavka
            {
                Id = d.Id,
                Naziv = d.Naziv,
                Kolicina = d.Kolicina,
                Cijena = d.Cijena,
                RadniNalogId = d.RadniNalogId
            }));
        }

        /// <summary>
        /// Reuses the same clear-then-assign step as the client combo, so a filtered list always
        /// replaces the previous one.
        /// </summary>
        private void PostaviVozila(List<VoziloComboItem> vozila)
        {
            CmbVozilo.ItemsSource = null;
            CmbVozilo.ItemsSource = vozila;
            CmbVozilo.DisplayMemberPath = "Display";
            CmbVozilo.SelectedValuePath = "Id";
        }

        private void OsvjeziGridove()
        {
            DgvServisi.ItemsSource = null;
            DgvServisi.ItemsSource = servisi;

            DgvDijelovi.ItemsSource = null;
            DgvDijelovi.ItemsSource = dijelovi;

            IzracunajTotal();
        }

        /// <summary>
        /// Labour is the sum of Cijena × Sati and parts the sum of Cijena × Kolicina, with
        /// negatives counted as zero; e.g. 2.5 h at 40 plus two parts at 15.50 gives "Ruke: 100.00
        /// KM | Dijelovi: 31.00 KM | UKUPNO: 131.00 KM".
        /// </summary>
        private void IzracunajTotal()
        {
            decimal ruke = servisi.Sum(x => SafeDecimal(x.Cijena) * SafeDecimal(x.Sati));
            decimal djeloviTotal = dijelovi.Sum(x => SafeDecimal(x.Cijena) * SafeInt(x.Kolicina));
            decimal total = ruke + djeloviTotal;

            TxtTotal.Text = $"Ruke: {ruke:0.00} KM   |   Dijelovi: {djeloviTotal:0.00} KM   |   UKUPNO: {total:0.00} KM";
        }

        /// <summary>
        /// Clamp negative values to zero; used both for totals and for cleaning item values.
        /// </summary>
        private decimal SafeDecimal(decimal value) => value < 0 ? 0 : value;
        private int SafeInt(int value) => value < 0 ? 0 : value;

        /// <summary>
        /// Client changed by the user: the vehicle list shrinks to that client's vehicles, and with
        /// exactly one it is chosen and its mileage filled in; a cleared client brings back all
        /// vehicles.
        /// </summary>
        private void CmbKlijent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing)
                return;

            try
            {
                _syncing = true;

                // SelectedValue holds an int only when a client is chosen; when the selection is
                // cleared it goes to the else branch.
                if (CmbKlijent.SelectedValue is int klijentId)
                {
                    var vozila = svaVozila.Where(v => v.KlijentId == klijentId).ToList();
                    PostaviVozila(vozila);

                    if (vozila.Count == 1)
                    {
                        CmbVozilo.SelectedValue = vozila[0].Id;
                        // A stored mileage of 0 shows as an empty box rather than "0".
                        TxtKilometraza.Text = vozila[0].Kilometraza > 0 ? vozila[0].Kilometraza.ToString() : "";
                    }
                    else if (!_editId.HasValue)
                    {
                        // Only for new orders is the vehicle and mileage cleared; in edit mode the
                        // typed mileage is kept.
                        CmbVozilo.SelectedIndex = -1;
                        TxtKilometraza.Text = "";
                    }
                }
                else
                {
                    PostaviVozila(svaVozila);

                    if (!_editId.HasValue)
                    {
                        CmbVozilo.SelectedIndex = -1;
                        TxtKilometraza.Text = "";
                    }
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Vehicle chosen by the user: its owner becomes the selected client and its mileage is
        /// copied in. Because _syncing blocks the client handler, the vehicle list is not
        /// refiltered by that change.
        /// </summary>
        private void CmbVozilo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing)
                return;

            try
            {
                _syncing = true;

                if (CmbVozilo.SelectedItem is VoziloComboItem item)
                {
                    // A vehicle without a client leaves the client combo as it is.
                    if (item.KlijentId.HasValue)
                        CmbKlijent.SelectedValue = item.KlijentId.Value;

                    TxtKilometraza.Text = item.Kilometraza > 0 ? item.Kilometraza.ToString() : "";
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Adds a service through a modal dialog; the name is trimmed, negative hours or price
        /// become 0, and the new item has no Id.
        /// </summary>
        private void BtnDodajServis_Click(object sender, RoutedEventArgs e)
        {
            var prozor = new DodajServisWindow
            {
                Owner = this
            };

            if (prozor.ShowDialog() == true && prozor.Servis != null)
            {
                servisi.Add(new ServisStavka
                {
                    Naziv = prozor.Servis.Naziv?.Trim() ?? "",
                    Sati = prozor.Servis.Sati < 0 ? 0 : prozor.Servis.Sati,
                    Cijena = prozor.Servis.Cijena < 0 ? 0 : prozor.Servis.Cijena
                });

                OsvjeziGridove();
                // Selects the new last row so the user sees what was added.
                DgvServisi.SelectedIndex = servisi.Count - 1;
            }
        }

        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        private void BtnUkloniServis_Click(object sender, RoutedEventArgs e)
        {
            if (DgvServisi.SelectedItem is ServisStavka odabrani)
            {
                servisi.Remove(odabrani);
                OsvjeziGridove();
            }
        }

        private void BtnDodajDio_Click(object sender, RoutedEventArgs e)
        {
            var prozor = new DodajDioWindow
            {
                Owner = this
            };

            if (prozor.ShowDialog() == true && prozor.Dio != null)
            {
                dijelovi.Add(new DioStavka
                {
                    Naziv = prozor.Dio.Naziv?.Trim() ?? "",
                    Kolicina = prozor.Dio.Kolicina < 0 ? 0 : prozor.Dio.Kolicina,
                    Cijena = prozor.Dio.Cijena < 0 ? 0 : prozor.Dio.Cijena
                });

                OsvjeziGridove();
                DgvDijelovi.SelectedIndex = dijelovi.Count - 1;
            }
        }

        private void BtnUkloniDio_Click(object sender, RoutedEventArgs e)
        {
            if (DgvDijelovi.SelectedItem is DioStavka odabrani)
            {
                dijelovi.Remove(odabrani);
                OsvjeziGridove();
            }
        }

        /// <summary>
        /// CellEditEnding fires before the edited value is written into the item, so the cleanup
        /// and total are posted at Background priority to run after that commit. Every row is
        /// cleaned, not only the edited one.
        /// </summary>
        private void DgvServisi_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var servis in servisi)
                {
                    servis.Naziv = servis.Naziv?.Trim() ?? "";
                    servis.Sati = SafeDecimal(servis.Sati);
                    servis.Cijena = SafeDecimal(servis.Cijena);
                }

                IzracunajTotal();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Same deferred cleanup and total as for services, with quantity clamped as an int.
        /// </summary>
        private void DgvDijelovi_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                foreach (var dio in dijelovi)
                {
                    dio.Naziv = dio.Naziv?.Trim() ?? "";
                    dio.Kolicina = SafeInt(dio.Kolicina);
                    dio.Cijena = SafeDecimal(dio.Cijena);
                }

                IzracunajTotal();
            }, DispatcherPriority.Background);
        }

        private async void BtnSpasi_Click(object sender, RoutedEventArgs e)
        {
            await SpasiAsync();
        }

        /// <summary>
        /// Order of work: validate, mark saving, clean items, write the header, then add the items
        /// and update the vehicle.
        /// </summary>
        private async Task SpasiAsync()
        {
            if (_isSaving)
                return;

            // Validation runs before _isSaving is set, so an invalid form leaves no flag or cursor
            // to undo.
            if (!ValidirajUnos(out int klijentId, out int voziloId, out int kilometraza, out DateTime datum))
                return;

            _isSaving = true;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SetFormEnabled(false);

                PripremiStavkeZaSpremanje();

                using var db = new BazaKontekst();

                RadniNalog nalog;

                // In edit mode the order is loaded tracked with its items, and all existing items
                // are deleted; the form's lists are inserted again below as new rows.
                if (_editId.HasValue)
                {
                    nalog = await db.RadniNalozi
                        .Include(x => x.Servisi)
                        .Include(x => x.Dijelovi)
                        .FirstOrDefaultAsync(x => x.Id == _editId.Value)
                        ?? throw new InvalidOperationException("Radni nalog nije pronađen.");

                    db.ServisStavke.RemoveRange(nalog.Servisi);
                    db.DioStavke.RemoveRange(nalog.Dijelovi);
                }
                else
                {
                    // A new order is added to the context so the first SaveChanges inserts it and
                    // gives it an Id.
                    nalog = new RadniNalog();
                    db.RadniNalozi.Add(nalog);
                }

                nalog.KlijentId = klijentId;
                nalog.VoziloId = voziloId;
                nalog.Kilometraza = kilometraza;
                nalog.Datum = datum;
                nalog.Opis = (TxtOpis.Text ?? "").Trim();

                // Saves the header, and any removals, first so nalog.Id is known before the items
                // point to it.
                await db.SaveChangesAsync();

                // Items with a blank name are left out; each kept item becomes a new row tied to
                // nalog.Id.
                var validniServisi = servisi
                    .Where(x => !string.IsNullOrWhiteSpace(x.Naziv))
                    .Select(servis => new ServisStavka
                    {
                        Naziv = servis.Naziv,
                        Sati = servis.Sati,
                        Cijena = servis.Cijena,
                        RadniNalogId = nalog.Id
                    })
                    .ToList();

                var validniDijelovi = dijelovi
                    .Where(x => !string.IsNullOrWhiteSpace(x.Naziv))
                    .Select(dio => new DioStavka
                    {
                        Naziv = dio.Naziv,
                        Kolicina = dio.Kolicina,
                        Cijena = dio.Cijena,
                        RadniNalogId = nalog.Id
                    })
                    .ToList();

                if (validniServisi.Count > 0)
                    await db.ServisStavke.AddRangeAsync(validniServisi);

                if (validniDijelovi.Count > 0)
                    await db.DioStavke.AddRangeAsync(validniDijelovi);

                var vozilo = await db.Vozila.FirstOrDefaultAsync(x => x.Id == voziloId);

                // Vehicle mileage only grows: a vehicle at 120000 stays there for an order with
                // 118500, and becomes 125000 for an order with 125000.
                if (vozilo != null && kilometraza > vozilo.Kilometraza)
                    vozilo.Kilometraza = kilometraza;

                await db.SaveChangesAsync();

                sw.Stop();
                AppLogger.Info($"Radni nalog saved successfully. Id={nalog.Id}, EditMode={_editId.HasValue}, Time={sw.ElapsedMilliseconds} ms.");

                // A true result tells the caller the order was stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to save radni nalog.", ex);

                JallezoMessageBoxCompat.Show(
                    "Greška pri spremanju radnog naloga.\n\n" +
                    "Detalji su zapisani u log fajlu.",
                    "Greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetFormEnabled(true);
                Mouse.OverrideCursor = null;
                _isSaving = false;
            }
        }

        /// <summary>
        /// Checks client, vehicle, date and mileage in that order; the first failure shows a
        /// warning, focuses that control and returns false, leaving the out values at their
        /// defaults.
        /// </summary>
        private bool ValidirajUnos(out int klijentId, out int voziloId, out int kilometraza, out DateTime datum)
        {
            klijentId = 0;
            voziloId = 0;
            kilometraza = 0;
            datum = DateTime.Today;

            if (CmbKlijent.SelectedValue is not int id)
            {
                JallezoMessageBoxCompat.Show("Odaberi klijenta.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
                CmbKlijent.Focus();
                return false;
            }

            if (CmbVozilo.SelectedValue is not int vid)
            {
                JallezoMessageBoxCompat.Show("Odaberi vozilo.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
                CmbVozilo.Focus();
                return false;
            }

            if (DpDatum.SelectedDate is null)
            {
                JallezoMessageBoxCompat.Show("Odaberi datum.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
                DpDatum.Focus();
                return false;
            }

            // Mileage must parse as a non-negative integer after trimming: "12500" passes, while
            // "", "-5" and "12.500" fail.
            if (!int.TryParse((TxtKilometraza.Text ?? "").Trim(), out int km) || km < 0)
            {
                JallezoMessageBoxCompat.Show("Kilometraža mora biti validan broj.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtKilometraza.Focus();
                TxtKilometraza.SelectAll();
                return false;
            }

            klijentId = id;
            voziloId = vid;
            kilometraza = km;
            datum = DpDatum.SelectedDate.Value;

            return true;
        }

        /// <summary>
        /// The same cleanup as the cell-edit handlers, run right away so values still pending from
        /// the background step are cleaned before saving.
        /// </summary>
        private void PripremiStavkeZaSpremanje()
        {
            foreach (var servis in servisi)
            {
                servis.Naziv = servis.Naziv?.Trim() ?? "";
                servis.Sati = SafeDecimal(servis.Sati);
                servis.Cijena = SafeDecimal(servis.Cijena);
            }

            foreach (var dio in dijelovi)
            {
                dio.Naziv = dio.Naziv?.Trim() ?? "";
                dio.Kolicina = SafeInt(dio.Kolicina);
                dio.Cijena = SafeDecimal(dio.Cijena);
            }
        }

        /// <summary>
        /// Only the inputs and grids are toggled; the buttons stay enabled, and repeat saves are
        /// stopped by _isSaving instead.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            CmbKlijent.IsEnabled = enabled;
            CmbVozilo.IsEnabled = enabled;
            TxtKilometraza.IsEnabled = enabled;
            TxtOpis.IsEnabled = enabled;
            DpDatum.IsEnabled = enabled;
            DgvServisi.IsEnabled = enabled;
            DgvDijelovi.IsEnabled = enabled;
        }

        private void BtnOdustani_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored while a save is running, so the window cannot close under it.
            if (_isSaving)
                return;

            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; such errors are ignored.
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Escape acts as Cancel, and plain Enter saves, except in a multi-line text box, where
        /// Enter must insert a new line.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                BtnOdustani_Click(sender, new RoutedEventArgs());
                return;
            }

            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (Keyboard.FocusedElement is TextBox focusedTextBox && focusedTextBox.AcceptsReturn)
                    return;

                await SpasiAsync();
            }
        }

        /// <summary>
        /// Flat vehicle row for the combo; KlijentId is nullable, so vehicles without an owner can
        /// still be listed and chosen.
        /// </summary>
        private sealed class VoziloComboItem
        {
            public int Id { get; set; }
            public int? KlijentId { get; set; }
            public int Kilometraza { get; set; }
            public string Display { get; set; } = "";
        }
    }
}
