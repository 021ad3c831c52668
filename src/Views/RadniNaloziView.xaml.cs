/*
 * Shows work orders from the database in a grid, filters them in memory by search text, and lets
 * the user add, edit, preview, delete or restatus the selected order. UcitajAsync fills the cached
 * list _sviNalozi from a short-lived BazaKontekst, and Filtriraj binds a subset of it to
 * DgvNalozi. Status changes and deletes each open their own context, load the row again by Id,
 * save, and then call RefreshAsync. The add and edit dialogs trigger RefreshAsync only when they
 * return true. Because of this, the grid is reloaded from the database after these writes rather
 * than patched in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Views;

public partial class RadniNaloziView : UserControl
{
    /// <summary>
    /// Unfiltered rows from the last load, newest first. Each load replaces the whole list, and a
    /// failed load sets it to an empty list.
    /// </summary>
    private List<RadniNalog> _sviNalozi = new();
    /// <summary>
    /// Guards against overlapping loads. A call made while a load is running returns at once, so
    /// RefreshAsync then filters the list that is still cached.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// WPF can raise Loaded again when the control re-enters the visual tree, so this flag limits
    /// the automatic load to the first time.
    /// </summary>
    private bool _hasLoadedInitialData;

    public RadniNaloziView()
    {
        InitializeComponent();
        Loaded += RadniNaloziView_Loaded;
    }

    private async void RadniNaloziView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_hasLoadedInitialData)
            return;

        // The flag is set before the await, so a Loaded event raised during the load does not
        // start a second one.
        _hasLoadedInitialData = true;
        await RefreshAsync();
    }

    /// <summary>
    /// Loads first and then filters, so the current search text stays applied to the fresh data.
    /// </summary>
    public async Task RefreshAsync()
    {
        await UcitajAsync();
        Filtriraj();
    }

    private async Task UcitajAsync()
    {
        if (_isLoading)
            return;

        _isLoading = true;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            using var db = new BazaKontekst();

            // The query is read-only (AsNoTracking) because these rows are only displayed, and
            // edits reload the row in a separate context. Klijent and Vozilo are included because
            // both the filter and the grid read them.
            _sviNalozi = await db.RadniNalozi
                .AsNoTracking()
                .Include(x => x.Klijent)
                .Include(x => x.Vozilo)
                .OrderByDescending(x => x.Id)
                .ToListAsync();

            // A blank Status is replaced only in memory for display. The entities are untracked
            // and the context is disposed, so nothing is saved.
            foreach (var nalog in _sviNalozi)
            {
                if (string.IsNullOrWhiteSpace(nalog.Status))
                    nalog.Status = "Otvoren";
            }

            stopwatch.Stop();
            AppLogger.Info($"Radni nalozi loaded: {_sviNalozi.Count} rows in {stopwatch.ElapsedMilliseconds} ms.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to load radni nalozi.", ex);

            JallezoMessageBoxCompat.Show(
                "Greška pri učitavanju radnih naloga.\n\nDetalji su zapisani u log fajlu.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // After a failure the grid shows nothing rather than rows from an earlier load.
            _sviNalozi = new List<RadniNalog>();
        }
        finally
        {
            // Runs even after an exception, so the wait cursor and the loading guard cannot stay
            // stuck.
            Mouse.OverrideCursor = null;
            _isLoading = false;
        }
    }

    private void Filtriraj()
    {
        // The query is trimmed and lowercased, and each field is lowercased before comparing. For
        // example, "  ABC1 " becomes "abc1", which matches the registration "Abc123".
        string q = (TxtPretraga.Text ?? "").Trim().ToLower();

        if (string.IsNullOrWhiteSpace(q))
        {
            // An empty or whitespace-only query shows the whole cached list.
            DgvNalozi.ItemsSource = _sviNalozi;
            return;
        }

        // Id is matched as a substring, so the query "12" matches orders 12, 112 and 120. A
        // missing client or vehicle counts as an empty string, so it never matches.
        var filtrirani = _sviNalozi.Where(x =>
            x.Id.ToString().Contains(q) ||
            (x.Status ?? "").ToLower().Contains(q) ||
            (x.Klijent?.ImePrezime ?? "").ToLower().Contains(q) ||
            (x.Vozilo?.Marka ?? "").ToLower().Contains(q) ||
            (x.Vozilo?.Model ?? "").ToLower().Contains(q) ||
            (x.Vozilo?.Registracija ?? "").ToLower().Contains(q) ||
            (x.Opis ?? "").ToLower().Contains(q)
        ).ToList();

        DgvNalozi.ItemsSource = filtrirani;
    }

    private async void BtnDodaj_Click(object sender, RoutedEventArgs e)
    {
        var win = new DodajRadniNalogWindow
        {
            Owner = Window.GetWindow(this)
        };

        // The list is reloaded only when the dialog reports success.
        if (win.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void BtnOsvjezi_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void BtnTrazi_Click(object sender, RoutedEventArgs e)
    {
        Filtriraj();
    }

    private void TxtPretraga_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtriraj();
    }

    private void BtnPreview_Click(object sender, RoutedEventArgs e)
    {
        OtvoriPreviewSelektovanog();
    }

    private void DgvNalozi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OtvoriPreviewSelektovanog();
    }

    private void OtvoriPreviewSelektovanog()
    {
        // SelectedItem comes from the list last bound by Filtriraj. It is null when no row is
        // selected.
        var nalog = DgvNalozi.SelectedItem as RadniNalog;

        if (nalog == null)
        {
            JallezoMessageBoxCompat.Show(
                "Odaberi radni nalog iz liste.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Only the Id is passed to the preview window, not the cached object.
        var win = new RadniNalogPreviewWindow(nalog.Id)
        {
            Owner = Window.GetWindow(this)
        };

        win.ShowDialog();
    }

    private async void BtnUrediSelektovani_Click(object sender, RoutedEventArgs e)
    {
        var nalog = DgvNalozi.SelectedItem as RadniNalog;

        if (nalog == null)
        {
            JallezoMessageBoxCompat.Show(
                "Odaberi radni nalog koji želiš urediti.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Passing the Id here opens the same dialog used for adding, but for an existing order.
        var win = new DodajRadniNalogWindow(nalog.Id)
        {
            Owner = Window.GetWindow(this)
        };

        if (win.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void BtnObrisiSelektovani_Click(object sender, RoutedEventArgs e)
    {
        await ObrisiSelektovaniAsync();
    }

    private async void BtnStatusOtvoren_Click(object sender, RoutedEventArgs e)
    {
        await PromijeniStatusAsync("Otvoren");
    }

    private async void BtnStatusZavrseno_Click(object sender, RoutedEventArgs e)
    {
        await PromijeniStatusAsync("Završeno");
    }

    private async void BtnStatusPlaceno_Click(object sender, RoutedEventArgs e)
    {
        await PromijeniStatusAsync("Plaćeno");
    }

    private async Task PromijeniStatusAsync(string noviStatus)
    {
        var nalog = DgvNalozi.SelectedItem as RadniNalog;

        if (nalog == null)
        {
            JallezoMessageBoxCompat.Show(
                "Odaberi radni nalog kojem želiš promijeniti status.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            using var db = new BazaKontekst();

            // The row is loaded again with tracking in a new context, so only its Status change is
            // saved.
            var dbNalog = await db.RadniNalozi
                .FirstOrDefaultAsync(x => x.Id == nalog.Id);

            // The row may have been deleted since the grid was loaded. Reloading removes it from
            // the grid.
            if (dbNalog == null)
            {
                JallezoMessageBoxCompat.Show(
                    "Radni nalog nije pronađen.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The nested load sets and clears the wait cursor itself, so the cursor is already
                // reset before this method's finally runs.
                await RefreshAsync();
                return;
            }

            dbNalog.Status = noviStatus;
            await db.SaveChangesAsync();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to change radni nalog status.", ex);

            JallezoMessageBoxCompat.Show(
                "Greška pri promjeni statusa.\n\nDetalji su zapisani u log fajlu.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async Task ObrisiSelektovaniAsync()
    {
        var nalog = DgvNalozi.SelectedItem as RadniNalog;

        if (nalog == null)
        {
            JallezoMessageBoxCompat.Show(
                "Odaberi radni nalog koji želiš obrisati.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Any answer other than Yes cancels the delete.
        var result = JallezoMessageBoxCompat.Show(
            $"Da li ste sigurni da želite obrisati radni nalog #{nalog.Id}?",
            "Potvrda brisanja",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            using var db = new BazaKontekst();

            // Servisi and Dijelovi are included so that their rows are tracked and can be removed
            // explicitly together with the order.
            var dbNalog = await db.RadniNalozi
                .Include(x => x.Servisi)
                .Include(x => x.Dijelovi)
                .FirstOrDefaultAsync(x => x.Id == nalog.Id);

            if (dbNalog == null)
            {
                JallezoMessageBoxCompat.Show(
                    "Radni nalog nije pronađen.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                await RefreshAsync();
                return;
            }

            // The Any checks skip RemoveRange when a collection is empty.
            if (dbNalog.Servisi.Any())
                db.ServisStavke.RemoveRange(dbNalog.Servisi);

            if (dbNalog.Dijelovi.Any())
                db.DioStavke.RemoveRange(dbNalog.Dijelovi);

            db.RadniNalozi.Remove(dbNalog);
            // One SaveChangesAsync call commits the removal of the child rows and the order
            // together.
            await db.SaveChangesAsync();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // After a failed delete no reload happens, so the grid keeps its previous rows.
            AppLogger.Error("Failed to delete radni nalog.", ex);

            JallezoMessageBoxCompat.Show(
                "Greška pri brisanju radnog naloga.\n\nDetalji su zapisani u log fajlu.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }
}
