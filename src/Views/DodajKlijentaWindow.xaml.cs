/*
 * A WPF dialog that creates a new client record or edits an existing one. The parameterless
 * constructor opens it for a new client, and the id constructor opens it for an existing one. When
 * the window loads, it reads that client through a short-lived BazaKontekst and fills the text
 * boxes while the form is disabled. The Save button or Enter checks that a name is present, then
 * writes the trimmed fields in a fresh context. It copies the saved row into NoviKlijent and
 * closes with DialogResult true. The _isLoading and _isSaving flags stop these async paths from
 * overlapping.
 */
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jallezo.Wpf.Views
{
    public partial class DodajKlijentaWindow : Window
    {
        /// <summary>
        /// A null value means create mode. Only the id constructor sets it, and that constructor
        /// chains to the parameterless one, so InitializeComponent and the Loaded subscription
        /// always run first.
        /// </summary>
        private int? _editId;

        private bool _isLoading = false;
        private bool _isSaving = false;

        /// <summary>
        /// Set only after a successful save and before DialogResult becomes true, so it stays null
        /// on cancel or on failure. Callers should read it after ShowDialog returns true.
        /// </summary>
        public Klijent? NoviKlijent { get; private set; }

        public DodajKlijentaWindow()
        {
            InitializeComponent();

            Loaded += DodajKlijentaWindow_Loaded;
        }

        public DodajKlijentaWindow(int id) : this()
        {
            _editId = id;
        }

        /// <summary>
        /// The handler has to be async void to match the event. InitializeAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void DodajKlijentaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                SetFormEnabled(false);

                // In create mode no database read happens, and the boxes keep their XAML contents.
                if (_editId.HasValue)
                {
                    await UcitajKlijentaAsync(_editId.Value);
                }

                SetFormEnabled(true);
                // Selecting the text lets the user overwrite a loaded name by typing straight
                // away.
                TxtImePrezime.Focus();
                TxtImePrezime.SelectAll();

                stopwatch.Stop();

                AppLogger.Info(
                    $"DodajKlijentaWindow initialized in {stopwatch.ElapsedMilliseconds} ms. EditMode={_editId.HasValue}."
                );
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Failed to initialize DodajKlijentaWindow.",
                    ex
                );

                JallezoMessageBoxCompat.Show(
                    "Greška pri učitavanju forme klijenta.\n\n" +
                    "Detalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                DialogResult = false;
                Close();
            }
            finally
            {
                SetFormEnabled(true);

                Mouse.OverrideCursor = null;

                _isLoading = false;
            }
        }

        private async Task UcitajKlijentaAsync(int id)
        {
            // AsNoTracking fits here because the row is only read to fill the boxes. SacuvajAsync
            // loads it again, tracked, in its own context.
            using var db = new BazaKontekst();

            var klijent = await db.Klijenti
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);

            // A missing id closes the dialog with false without throwing, so the error path in
            // InitializeAsync is not reached.
            if (klijent == null)
            {
                JallezoMessageBoxCompat.Show(
                    "Klijent nije pronađen.",
                    "Greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                DialogResult = false;
                Close();

                return;
            }

            // Null columns show as empty text. Because the save path trims them, they come back as
            // empty strings rather than null.
            TxtImePrezime.Text = klijent.ImePrezime ?? "";
            TxtTelefon.Text = klijent.Telefon ?? "";
            TxtEmail.Text = klijent.Email ?? "";
            TxtAdresa.Text = klijent.Adresa ?? "";
        }

        private void Header_MouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e
        )
        {
            try
            {
                // Any exception from DragMove, for example when the button is no longer down, is
                // swallowed, so a header click cannot end the window.
                DragMove();
            }
            catch
            {
            }
        }

        private async void Window_KeyDown(
            object sender,
            KeyEventArgs e
        )
        {
            // Escape uses the cancel handler, so it is also ignored while a save is running.
            if (e.Key == Key.Escape)
            {
                BtnOdustani_Click(sender, new RoutedEventArgs());
                return;
            }

            if (
                e.Key == Key.Enter &&
                Keyboard.Modifiers == ModifierKeys.None
            )
            {
                // Plain Enter saves unless focus is in a multiline TextBox whose AcceptsReturn is
                // true, where Enter inserts a newline instead. Shift+Enter never saves because the
                // modifier check fails.
                if (!(Keyboard.FocusedElement is TextBox tb)
                    || !tb.AcceptsReturn)
                {
                    await SacuvajAsync();
                }
            }
        }

        private void BtnOdustani_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            // This refuses to close the window during a save, so an in-flight write is never
            // abandoned.
            if (_isSaving)
                return;

            DialogResult = false;
            Close();
        }

        private async void BtnSacuvaj_Click(
            object sender,
            RoutedEventArgs e
        )
        {
            await SacuvajAsync();
        }

        private async Task SacuvajAsync()
        {
            if (_isSaving)
                return;

            // Validation runs before _isSaving is set, so a failed check leaves the flag clear for
            // the next attempt.
            if (!ValidirajUnos())
                return;

            _isSaving = true;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                SetFormEnabled(false);

                using var db = new BazaKontekst();

                Klijent entity;

                // Loading the row tracked makes SaveChangesAsync issue an update. If the row is
                // gone, the throw lands in the catch below and the window stays open.
                if (_editId.HasValue)
                {
                    entity = await db.Klijenti.FirstOrDefaultAsync(
                        x => x.Id == _editId.Value
                    ) ?? throw new InvalidOperationException(
                        "Klijent nije pronađen."
                    );
                }
                else
                {
                    entity = new Klijent();

                    // For a database-generated key, EF fills entity.Id during SaveChangesAsync,
                    // which is why Id is read only after the save.
                    db.Klijenti.Add(entity);
                }

                // Each field is trimmed, so "  Ana  " is stored as "Ana".
                entity.ImePrezime =
                    (TxtImePrezime.Text ?? "").Trim();

                entity.Telefon =
                    (TxtTelefon.Text ?? "").Trim();

                entity.Email =
                    (TxtEmail.Text ?? "").Trim();

                entity.Adresa =
                    (TxtAdresa.Text ?? "").Trim();

                await db.SaveChangesAsync();

                // A separate copy gives the caller an object with no link to the context that is
                // disposed when this method ends.
                NoviKlijent = new Klijent
                {
                    Id = entity.Id,
                    ImePrezime = entity.ImePrezime,
                    Telefon = entity.Telefon,
                    Email = entity.Email,
                    Adresa = entity.Adresa
                };

                stopwatch.Stop();

                AppLogger.Info(
                    $"Klijent saved successfully. " +
                    $"Id={entity.Id}, " +
                    $"EditMode={_editId.HasValue}, " +
                    $"Time={stopwatch.ElapsedMilliseconds} ms."
                );

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "Failed to save klijent.",
                    ex
                );

                // The dialog stays open with the user's input intact so the save can be retried.
                JallezoMessageBoxCompat.Show(
                    "Greška pri spremanju klijenta.\n\n" +
                    "Detalji su zapisani u log fajlu.",
                    "Greška",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                SetFormEnabled(true);

                Mouse.OverrideCursor = null;

                _isSaving = false;
            }
        }

        private bool ValidirajUnos()
        {
            // Only the name is required, and whitespace-only input counts as empty.
            if (string.IsNullOrWhiteSpace(TxtImePrezime.Text))
            {
                JallezoMessageBoxCompat.Show(
                    "Ime i prezime su obavezni.",
                    "Upozorenje",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );

                TxtImePrezime.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the four text boxes are toggled and the buttons stay enabled, so the _isSaving
        /// checks are what block a second save or a cancel during one.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            TxtImePrezime.IsEnabled = enabled;

            TxtTelefon.IsEnabled = enabled;

            TxtEmail.IsEnabled = enabled;

            TxtAdresa.IsEnabled = enabled;

        }
    }
}
