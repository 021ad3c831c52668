/*
 * Loads every client, vehicle and work order once into an in-memory list, then filters that list
 * as the user types. Each text change restarts a 220 ms timer, so filtering runs only after typing
 * pauses; the search button filters at once. Rows carry a precomputed search string that is
 * matched case-insensitively by substring, and at most 300 rows are shown. Opening a row either
 * switches the owning main window to clients or vehicles, or shows a modal work-order preview. A
 * loading flag blocks a second concurrent load and makes filtering do nothing until the data is
 * ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Views
{
    public partial class BrziPregledWindow : Window
    {
        /// <summary>
        /// One flattened search row. Tip decides which of the three Ids is set and how
        /// OtvoriSelektovani reacts to the row.
        /// </summary>
        private sealed class BrziPregledItem
        {
            public string Tip { get; set; } = "";
            public string Naslov { get; set; } = "";
            public string Vozilo { get; set; } = "";
            public string Registracija { get; set; } = "";
            public string Telefon { get; set; } = "";
            public string Detalj { get; set; } = "";
            public int KlijentId { get; set; }
            public int VoziloId { get; set; }
            public int RadniNalogId { get; set; }
            /// <summary>
            /// Stays empty until BuildSearchText runs, and a row with an empty search text never
            /// matches a filter.
            /// </summary>
            public string SearchText { get; private set; } = "";

            /// <summary>
            /// Joins the non-blank fields with single spaces. An Id is included only when it is
            /// positive, so a client row with Id 12 contributes "12", while its unused vehicle and
            /// order Ids of 0 are left out.
            /// </summary>
            public void BuildSearchText()
            {
                SearchText = string.Join(" ", new[]
                {
                    Tip,
                    Naslov,
                    Vozilo,
                    Registracija,
                    Telefon,
                    Detalj,
                    KlijentId > 0 ? KlijentId.ToString() : "",
                    VoziloId > 0 ? VoziloId.ToString() : "",
                    RadniNalogId > 0 ? RadniNalogId.ToString() : ""
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        /// <summary>
        /// Replaced as a whole on each load and kept sorted by type, then title. All filtering
        /// reads only this list.
        /// </summary>
        private List<BrziPregledItem> _sviRezultati = new List<BrziPregledItem>();
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// True while data loads. It stops InitializeAsync from running twice at once and makes
        /// PrikaziRezultate return without doing anything.
        /// </summary>
        private bool _isLoading;

        public BrziPregledWindow()
        {
            InitializeComponent();
            Loaded += BrziPregledWindow_Loaded;

            // Each keystroke restarts this interval, so a search runs once typing has paused for
            // 220 ms.
            _searchTimer.Interval = TimeSpan.FromMilliseconds(220);
            _searchTimer.Tick += SearchTimer_Tick;
        }

        private async void BrziPregledWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // InitializeAsync catches its own exceptions, so nothing escapes this async void
            // handler.
            await InitializeAsync();
        }

        private async System.Threading.Tasks.Task InitializeAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Clearing the text can start the search timer. A tick that fires while loading is
                // ignored because of the _isLoading check in PrikaziRezultate.
                TxtPretraga.Text = "";
                TxtRezultatiInfo.Text = "Učitavanje podataka...";
                DgvRezultati.ItemsSource = null;
                SetSearchEnabled(false);

                await UcitajRezultateAsync();

                TxtRezultatiInfo.Text = "Počni kucati za pretragu.";
                SetSearchEnabled(true);
                TxtPretraga.Focus();
                sw.Stop();
                AppLogger.Info($"BrziPregledWindow initialized in {sw.ElapsedMilliseconds} ms. Items={_sviRezultati.Count}.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to initialize BrziPregledWindow.", ex);
                TxtRezultatiInfo.Text = "Greška pri učitavanju podataka.";
                JallezoMessageBoxCompat.Show(
                    "Greška pri učitavanju brzog pregleda.\n\nDetalji su zapisani u log fajlu.",
                    "Brzi pregled",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Re-enables search even after a failure, so the window stays usable even if
                // _sviRezultati is empty or left from an earlier load.
                SetSearchEnabled(true);
                Mouse.OverrideCursor = null;
                _isLoading = false;
            }
        }

        private async System.Threading.Tasks.Task UcitajRezultateAsync()
        {
            // Uses a new context for each load, disposed when the method ends. AsNoTracking fits
            // because the rows are only read and never saved.
            using var db = new BazaKontekst();
            var rezultati = new List<BrziPregledItem>();

            // Each of the three queries loads its whole table into memory, so search cost grows
            // with database size.
            var klijenti = await db.Klijenti
                .AsNoTracking()
                .OrderBy(x => x.ImePrezime)
                .ToListAsync();

            foreach (var k in klijenti)
            {
                rezultati.Add(new BrziPregledItem
                {
                    Tip = "Klijent",
                    Naslov = k.ImePrezime ?? "",
                    Vozilo = "",
                    Registracija = "",
                    Telefon = k.Telefon ?? "",
                    Detalj = string.Join(" | ", new[]
                    {
                        string.IsNullOrWhiteSpace(k.Email) ? null : k.Email.Trim(),
                        string.IsNullOrWhiteSpace(k.Adresa) ? null : k.Adresa.Trim()
                    }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    KlijentId = k.Id
                });
            }

            // Including Klijent supplies the owner name and phone. A vehicle without a client
            // shows "-" as its title.
            var vozila = await db.Vozila
                .AsNoTracking()
                .Include(v => v.Klijent)
                .OrderBy(v => v.Marka)
                .ThenBy(v => v.Model)
                .ToListAsync();

            foreach (var v in vozila)
            {
                rezultati.Add(new BrziPregledItem
                {
                    Tip = "Vozilo",
                    Naslov = v.Klijent?.ImePrezime ?? "-",
                    Vozilo = string.Join(" ", new[] { (v.Marka ?? "").Trim(), (v.Model ?? "").Trim() }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    Registracija = v.Registracija ?? "",
                    Telefon = v.Klijent?.Telefon ?? "",
                    Detalj = string.Join(" | ", new[]
                    {
                        string.IsNullOrWhiteSpace(v.BrojSasije) ? null : $"Šasija: {v.BrojSasije.Trim()}",
                        v.Godiste > 0 ? $"Godište: {v.Godiste}" : null,
                        v.Kilometraza > 0 ? $"KM: {v.Kilometraza}" : null
                    }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    VoziloId = v.Id
                });
            }

            var nalozi = await db.RadniNalozi
                .AsNoTracking()
                .Include(n => n.Klijent)
                .Include(n => n.Vozilo)
                .OrderByDescending(n => n.Datum)
                .ThenByDescending(n => n.Id)
                .ToListAsync();

            foreach (var n in nalozi)
            {
                rezultati.Add(new BrziPregledItem
                {
                    Tip = "Nalog",
                    Naslov = n.Klijent?.ImePrezime ?? "-",
                    Vozilo = n.Vozilo != null
                        ? string.Join(" ", new[] {
                            (n.Vozilo.Marka ?? "").Trim(),
                            (n.Vozilo.Model ?? "").Trim()
                        }.Where(x => !string.IsNullOrWhiteSpace(x)))
                        : "-",
                    Registracija = n.Vozilo?.Registracija ?? "",
                    Telefon = n.Klijent?.Telefon ?? "",
                    Detalj = $"RN #{n.Id} | {n.Datum:dd.MM.yyyy} | KM: {n.Kilometraza} | {(n.Opis ?? "").Trim()}",
                    RadniNalogId = n.Id
                });
            }

            // LINQ OrderBy is stable, so rows with the same type and title keep their query order;
            // one client's orders therefore stay newest first. Types sort alphabetically: Klijent,
            // Nalog, Vozilo.
            _sviRezultati = rezultati
                .OrderBy(x => x.Tip)
                .ThenBy(x => x.Naslov)
                .ToList();

            // Every item must build its search text before any filtering, because PrikaziRezultate
            // matches only against SearchText.
            foreach (var item in _sviRezultati)
                item.BuildSearchText();
        }

        private void PrikaziRezultate(string filter = "")
        {
            if (_isLoading)
                return;

            // A blank filter clears the grid instead of listing everything.
            if (string.IsNullOrWhiteSpace(filter))
            {
                DgvRezultati.ItemsSource = null;
                TxtRezultatiInfo.Text = "Počni kucati za pretragu.";
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var q = filter.Trim();
            // Take(300) limits the size of the grid. A count of exactly 300 may therefore hide
            // further matches, which is why the label adds the "first 300" note.
            var rez = _sviRezultati
                .Where(x => x.SearchText.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(300)
                .ToList();

            DgvRezultati.ItemsSource = null;
            DgvRezultati.ItemsSource = rez;
            sw.Stop();
            string extra = rez.Count >= 300 ? " / prikazano prvih 300" : "";
            TxtRezultatiInfo.Text = $"Pronađeno rezultata: {rez.Count}{extra}";
            AppLogger.Info($"Brzi pregled search: '{q}', results={rez.Count}, time={sw.ElapsedMilliseconds} ms.");
        }

        private void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping and then starting the timer resets its interval, which gives the debounce.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping the timer makes it fire once per pause rather than repeating every 220 ms.
            _searchTimer.Stop();
            PrikaziRezultate(TxtPretraga.Text);
        }

        private void BtnTrazi_Click(object sender, RoutedEventArgs e)
        {
            // Cancels a pending tick so the same search does not run a second time just after the
            // click.
            _searchTimer.Stop();
            PrikaziRezultate(TxtPretraga.Text);
        }

        private void BtnOcisti_Click(object sender, RoutedEventArgs e)
        {
            _searchTimer.Stop();
            TxtPretraga.Text = "";
            DgvRezultati.ItemsSource = null;
            TxtRezultatiInfo.Text = "Počni kucati za pretragu.";
            TxtPretraga.Focus();
        }

        private void BtnOtvori_Click(object sender, RoutedEventArgs e)
        {
            OtvoriSelektovani();
        }

        private void DgvRezultati_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OtvoriSelektovani();
        }

        private void OtvoriSelektovani()
        {
            // Nothing happens when no row is selected.
            if (!(DgvRezultati.SelectedItem is BrziPregledItem red))
                return;

            // If the owner is not a MainWindow, client and vehicle rows only close this window and
            // navigate nowhere.
            var main = Owner as MainWindow;

            switch (red.Tip)
            {
                case "Klijent":
                    main?.PrikaziKlijente();
                    Close();
                    break;

                case "Vozilo":
                    main?.PrikaziVozila();
                    Close();
                    break;

                case "Nalog":
                    // Work orders open a modal preview and keep this window open, unlike the other
                    // types, which close it.
                    if (red.RadniNalogId > 0)
                    {
                        var previewWindow = new RadniNalogPreviewWindow(red.RadniNalogId)
                        {
                            Owner = this
                        };

                        previewWindow.ShowDialog();
                    }
                    break;
            }
        }
        private void BtnPreviewNaloga_Click(object sender, RoutedEventArgs e)
        {
            if (!(DgvRezultati.SelectedItem is BrziPregledItem red))
                return;

            if (red.RadniNalogId > 0)
            {
                var previewWindow = new RadniNalogPreviewWindow(red.RadniNalogId)
                {
                    Owner = this
                };

                previewWindow.ShowDialog();
            }
            else
            {
                JallezoMessageBoxCompat.Show(
                    "Preview je dostupan samo za radne naloge.",
                    "Brzi pregled",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        private void BtnZatvori_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed. The exception is ignored
            // so that a stray click cannot crash the window.
            try { DragMove(); } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }

            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Enter opens the selected row unless focus is in a multi-line TextBox, where
                // Enter must still insert a new line.
                if (Keyboard.FocusedElement is not TextBox tb || !tb.AcceptsReturn)
                    OtvoriSelektovani();
            }
        }

        /// <summary>
        /// Disables the search box and the grid together while loading, so nothing can be searched
        /// or selected before the data is ready.
        /// </summary>
        private void SetSearchEnabled(bool enabled)
        {
            TxtPretraga.IsEnabled = enabled;
            DgvRezultati.IsEnabled = enabled;
        }
    }
}
