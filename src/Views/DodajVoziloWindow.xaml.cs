/*
 * A modal dialog that creates a vehicle when built with no argument, or edits the stored one when
 * given an id. On load it fills the client combo from the database and, in edit mode, copies the
 * stored vehicle into the fields. On save it validates the input, writes through a short-lived
 * BazaKontekst, puts a copy of the result in NovoVozilo and closes with true. The _isLoading and
 * _isSaving flags stop overlapping async runs, because key presses and clicks can start loads or
 * saves while one is already awaiting.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Models;
using Microsoft.EntityFrameworkCore;
using Jallezo.Wpf.Dialogs;

namespace Jallezo.Wpf.Views;

public partial class DodajVoziloWindow : Window
{
    /// <summary>
    /// A null value means create mode. It is set only by the id constructor.
    /// </summary>
    private readonly int? _editId;
    private bool _isLoading;
    /// <summary>
    /// Set for the whole duration of a save. It blocks a second save and also blocks cancel.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Stays null unless a save succeeds.
    /// </summary>
    public Vozilo? NovoVozilo { get; private set; }

    public DodajVoziloWindow()
    {
        InitializeComponent();
        Loaded += DodajVoziloWindow_Loaded;
    }

    /// <summary>
    /// Chains to the base constructor first, so the handler is attached before the id is stored.
    /// Loaded fires later, so InitializeAsync already sees _editId.
    /// </summary>
    public DodajVoziloWindow(int id) : this()
    {
        _editId = id;
    }

    /// <summary>
    /// An event handler must be async void. InitializeAsync catches its own exceptions so none
    /// escape here.
    /// </summary>
    private async void DodajVoziloWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        if (_isLoading) return;

        _isLoading = true;

        var stopwatch = Stopwatch.StartNew();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            SetFormEnabled(false);

            // Clients are loaded before the vehicle so that the SelectedValue set in
            // UcitajVoziloAsync can match an item already in ItemsSource.
            await UcitajKlijenteAsync();

            if (_editId.HasValue)
                await UcitajVoziloAsync(_editId.Value);

            // The form is re-enabled before Focus because a disabled TextBox cannot take keyboard
            // focus.
            SetFormEnabled(true);
            TxtMarka.Focus();
            TxtMarka.SelectAll();

            stopwatch.Stop();

            Services.AppLogger.Info(
                $"DodajVoziloWindow initialized in {stopwatch.ElapsedMilliseconds} ms. EditMode={_editId.HasValue}.");
        }
        catch (Exception ex)
        {
            Services.AppLogger.Error("Failed to initialize DodajVoziloWindow.", ex);

            JallezoMessageBoxCompat.Show(
                "Greška pri učitavanju forme vozila.\n\nDetalji su zapisani u log fajlu.",
                "Jallezo",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // A load failure closes with false, so the caller handles it the same way as a cancel.
            DialogResult = false;
            Close();
        }
        finally
        {
            // This runs on both paths, so the form and cursor are restored even after an error.
            SetFormEnabled(true);

            Mouse.OverrideCursor = null;

            _isLoading = false;
        }
    }

    private async Task UcitajKlijenteAsync()
    {
        // The query uses its own context and AsNoTracking because the clients are only displayed.
        using var db = new BazaKontekst();

        var klijenti = await db.Klijenti
            .AsNoTracking()
            .OrderBy(x => x.ImePrezime)
            .ToListAsync();

        CmbKlijent.ItemsSource = null;
        // Binds by Id so that both UcitajVoziloAsync and SacuvajAsync can use SelectedValue as the
        // client key.
        CmbKlijent.ItemsSource = klijenti;
        CmbKlijent.DisplayMemberPath = "ImePrezime";
        CmbKlijent.SelectedValuePath = "Id";
    }

    private async Task UcitajVoziloAsync(int id)
    {
        using var db = new BazaKontekst();

        var vozilo = await db.Vozila
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);

        // An unknown id closes the dialog with false instead of showing empty fields.
        if (vozilo == null)
        {
            JallezoMessageBoxCompat.Show(
                "Vozilo nije pronađeno.",
                "Greška",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DialogResult = false;
            Close();
            return;
        }

        TxtMarka.Text = vozilo.Marka ?? "";
        TxtModel.Text = vozilo.Model ?? "";
        // A zero value is shown as an empty field, which matches validation turning a blank back
        // into 0. For example, 0 shows as "" and 2015 shows as "2015".
        TxtGodiste.Text = vozilo.Godiste > 0 ? vozilo.Godiste.ToString() : "";
        TxtRegistracija.Text = vozilo.Registracija ?? "";
        TxtBrojSasije.Text = vozilo.BrojSasije ?? "";
        TxtKilometraza.Text = vozilo.Kilometraza > 0 ? vozilo.Kilometraza.ToString() : "";

        if (vozilo.KlijentId != null)
            CmbKlijent.SelectedValue = vozilo.KlijentId.Value;
        else
            CmbKlijent.SelectedIndex = -1;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch { }
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            BtnOdustani_Click(sender, new RoutedEventArgs());
            return;
        }

        // Enter saves only when no modifier key is held.
        if (e.Key == Key.Enter &&
            Keyboard.Modifiers == ModifierKeys.None)
        {
            await SacuvajAsync();
        }
    }

    private void BtnOdustani_Click(object sender, RoutedEventArgs e)
    {
        // Cancel is ignored during a save so the window cannot close while the write is in
        // progress.
        if (_isSaving) return;

        DialogResult = false;
        Close();
    }

    private async void BtnSacuvaj_Click(object sender, RoutedEventArgs e)
    {
        await SacuvajAsync();
    }

    private async Task SacuvajAsync()
    {
        if (_isSaving) return;

        // Validation runs before _isSaving is set, so rejected input never leaves the flag raised.
        if (!ValidirajUnos(
                out var godiste,
                out var kilometraza))
        {
            return;
        }

        _isSaving = true;

        var stopwatch = Stopwatch.StartNew();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            SetFormEnabled(false);

            using var db = new BazaKontekst();

            Vozilo entity;

            if (_editId.HasValue)
            {
                // The vehicle is loaded with tracking so that the assignments below are detected
                // by SaveChangesAsync. A missing row throws and is reported by the catch as a save
                // error.
                entity = await db.Vozila
                    .FirstOrDefaultAsync(x => x.Id == _editId.Value)
                    ?? throw new InvalidOperationException("Vozilo nije pronađeno.");
            }
            else
            {
                entity = new Vozilo();
                // Added before its values are filled. Because the entity is tracked, the values
                // set below are still included in the insert.
                db.Vozila.Add(entity);
            }

            entity.Marka = (TxtMarka.Text ?? "").Trim();
            entity.Model = (TxtModel.Text ?? "").Trim();
            entity.Godiste = godiste;
            entity.Registracija = (TxtRegistracija.Text ?? "").Trim();
            entity.BrojSasije = (TxtBrojSasije.Text ?? "").Trim();
            entity.Kilometraza = kilometraza;

            // SelectedValue holds the client Id. If nothing is selected, the value is not an int
            // and the vehicle is stored with no client.
            if (CmbKlijent.SelectedValue is int klijentId)
                entity.KlijentId = klijentId;
            else
                entity.KlijentId = null;

            await db.SaveChangesAsync();

            // Copies the saved values, including Id, which is read only after the save, into a
            // separate object that is not tied to the context disposed below.
            NovoVozilo = new Vozilo
            {
                Id = entity.Id,
                Marka = entity.Marka,
                Model = entity.Model,
                Godiste = entity.Godiste,
                Registracija = entity.Registracija,
                BrojSasije = entity.BrojSasije,
                Kilometraza = entity.Kilometraza,
                KlijentId = entity.KlijentId
            };

            stopwatch.Stop();

            Services.AppLogger.Info(
                $"Vozilo saved successfully. Id={entity.Id}, EditMode={_editId.HasValue}, Time={stopwatch.ElapsedMilliseconds} ms.");

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Services.AppLogger.Error(
                "Failed to save vozilo.",
                ex);

            JallezoMessageBoxCompat.Show(
                "Greška pri spremanju vozila.\n\nDetalji su zapisani u log fajlu.",
                "Greška",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetFormEnabled(true);

            Mouse.OverrideCursor = null;

            // Cleared on both paths. After an error the form stays open and usable for another
            // try.
            _isSaving = false;
        }
    }

    private bool ValidirajUnos(
        out int godiste,
        out int kilometraza)
    {
        // The outputs start at 0 so that blank optional fields produce 0.
        godiste = 0;
        kilometraza = 0;

        if (string.IsNullOrWhiteSpace(TxtMarka.Text) ||
            string.IsNullOrWhiteSpace(TxtModel.Text))
        {
            JallezoMessageBoxCompat.Show(
                "Marka i model su obavezni.",
                "Upozorenje",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            if (string.IsNullOrWhiteSpace(TxtMarka.Text))
                TxtMarka.Focus();
            else
                TxtModel.Focus();

            return false;
        }

        var godisteText = (TxtGodiste.Text ?? "").Trim();

        // A blank year is allowed and stays 0. Values such as "abc" or "-5" are rejected.
        if (!string.IsNullOrWhiteSpace(godisteText) &&
            (!int.TryParse(godisteText, out godiste) || godiste < 0))
        {
            JallezoMessageBoxCompat.Show(
                "Godište mora biti validan broj.",
                "Upozorenje",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TxtGodiste.Focus();
            TxtGodiste.SelectAll();
            return false;
        }

        // Thousand separators are removed before parsing: "125.000" becomes 125000 and "1 250,000"
        // becomes 1250000. A decimal like "12.5" also becomes 125.
        var kilometrazaText = (TxtKilometraza.Text ?? "")
            .Replace(".", "")
            .Replace(",", "")
            .Replace(" ", "")
            .Trim();

        // A blank mileage stays 0, and negative or non-integer text is rejected.
        if (!string.IsNullOrWhiteSpace(kilometrazaText) &&
            (!int.TryParse(kilometrazaText, out kilometraza) || kilometraza < 0))
        {
            JallezoMessageBoxCompat.Show(
                "Kilometraža mora biti validan broj.",
                "Upozorenje",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TxtKilometraza.Focus();
            TxtKilometraza.SelectAll();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the input controls are toggled. The buttons stay active, which is why the _isLoading
    /// and _isSaving flags guard against re-entry.
    /// </summary>
    private void SetFormEnabled(bool enabled)
    {
        TxtMarka.IsEnabled = enabled;
        TxtModel.IsEnabled = enabled;
        TxtGodiste.IsEnabled = enabled;
        TxtRegistracija.IsEnabled = enabled;
        TxtBrojSasije.IsEnabled = enabled;
        TxtKilometraza.IsEnabled = enabled;
        CmbKlijent.IsEnabled = enabled;
    }
}
