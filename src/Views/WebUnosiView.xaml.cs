/*
 * Lists pending web submissions fetched through WebQuickEntryService, shows the selected one's
 * fields as text, and lets staff import it into the local SQLite database or reject it. Import
 * first works locally: it finds or creates a client, finds or creates a vehicle, then always adds
 * a new open work order, and only afterwards reports the outcome to the server. Rejection only
 * reports to the server. The observable collection bound to the list is the shared state: refresh
 * rebuilds it, and import or reject remove the handled entry and clear the selection. SetBusyState
 * and ClearSelection keep the buttons in step with the selection and with running work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace Jallezo.Wpf.Views
{
    public partial class WebUnosiView : UserControl
    {
        /// <summary>
        /// Bound as the list's ItemsSource in the constructor, so adding or removing here updates
        /// the list directly; refresh and the import and reject handlers are the only writers.
        /// </summary>
        private readonly ObservableCollection<WebQuickEntryDto> _entries =
            new ObservableCollection<WebQuickEntryDto>();

        private readonly WebQuickEntryService _service = new WebQuickEntryService();

        /// <summary>
        /// Set on the first Loaded so the automatic load happens once; WPF can raise Loaded again
        /// whenever the control re-enters the visual tree.
        /// </summary>
        private bool _isLoadedOnce;
        /// <summary>
        /// Follows SetBusyState while a refresh, import or reject runs: RefreshAsync does not
        /// start then, and a selection change does not turn import and reject back on.
        /// </summary>
        private bool _isBusy;

        public WebUnosiView()
        {
            InitializeComponent();

            LstUnosi.ItemsSource = _entries;

            Loaded += WebUnosiView_Loaded;
        }

        private async void WebUnosiView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoadedOnce)
            {
                return;
            }

            _isLoadedOnce = true;

            await RefreshAsync();
        }

        /// <summary>
        /// The list is emptied before fetching, so a failed or unsuccessful fetch leaves it empty
        /// with the reason in the status text. At most 100 pending entries are requested. The
        /// finally block also runs on the early return, re-enabling buttons and resetting the flag.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshAsync()
        {
            if (_isBusy)
            {
                return;
            }

            try
            {
                _isBusy = true;

                SetBusyState(true, "Učitavanje web unosa...");

                _entries.Clear();
                // Clearing the items drops the selection, so import and reject are disabled and
                // the placeholder text is shown.
                ClearSelection();

                WebQuickEntriesResponse response =
                    await _service.GetPendingEntriesAsync(100);

                if (!response.Success)
                {
                    TxtStatus.Text = response.Message;
                    return;
                }

                foreach (WebQuickEntryDto item in response.Entries)
                {
                    _entries.Add(item);
                }

                TxtStatus.Text = _entries.Count == 0
                    ? "Nema novih web unosa."
                    : "Pronađeno novih web unosa: " + _entries.Count;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to refresh web quick entries.", ex);
                TxtStatus.Text = "Greška pri učitavanju web unosa.";
            }
            finally
            {
                SetBusyState(false);
                _isBusy = false;
            }
        }

        private async void BtnOsvjezi_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private void BtnOtvoriUnos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true on .NET 8 for a web address to open in the default
                // browser; without it Process.Start treats the value as an executable and throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://unos.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to open quick entry website.", ex);

                JallezoMessageBoxCompat.Show(
                    "Stranica se nije mogla otvoriti.",
                    "Jallezo web unos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void LstUnosi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSelectedDetails();
        }

        private async void BtnImportuj_Click(object sender, RoutedEventArgs e)
        {
            WebQuickEntryDto entry = LstUnosi.SelectedItem as WebQuickEntryDto;

            if (entry == null)
            {
                return;
            }

            MessageBoxResult confirm = JallezoMessageBoxCompat.Show(
                "Importovati ovaj web unos kao klijenta, vozilo i radni nalog?",
                "Jallezo web unos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                SetBusyState(true, "Import web unosa u lokalnu bazu...");

                // The local import runs before the server is told. If it throws, the catch reports
                // it, the server is not marked, and the entry stays listed so it can be tried
                // again.
                ImportResult importResult =
                    await ImportEntryIntoLocalDatabaseAsync(entry);

                WebQuickEntryActionResponse markResult =
                    await _service.MarkImportedAsync(entry.Id);

                // A failed mark only warns, because the local records already exist; the entry is
                // still removed from the list and the success message still follows.
                if (!markResult.Success)
                {
                    JallezoMessageBoxCompat.Show(
                        "Unos je importovan lokalno, ali server nije označen kao Imported.\n\n" +
                        markResult.Message,
                        "Jallezo web unos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // Removal by reference works because the selected item is the same DTO instance
                // held in _entries.
                _entries.Remove(entry);
                ClearSelection();

                TxtStatus.Text = _entries.Count == 0
                    ? "Nema novih web unosa."
                    : "Pronađeno novih web unosa: " + _entries.Count;

                JallezoMessageBoxCompat.Show(
                    "Web unos je uspješno importovan.\n\n" +
                    "Klijent ID: " + importResult.KlijentId + "\n" +
                    "Vozilo ID: " + importResult.VoziloId + "\n" +
                    "Radni nalog ID: " + importResult.RadniNalogId,
                    "Jallezo web unos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to import web quick entry.", ex);

                JallezoMessageBoxCompat.Show(
                    "Import web unosa nije uspio. Detalji su zapisani u log fajlu.",
                    "Jallezo web unos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private async void BtnOdbaci_Click(object sender, RoutedEventArgs e)
        {
            WebQuickEntryDto entry = LstUnosi.SelectedItem as WebQuickEntryDto;

            if (entry == null)
            {
                return;
            }

            MessageBoxResult confirm = JallezoMessageBoxCompat.Show(
                "Odbaciti ovaj web unos?\n\nUnos se neće importovati u lokalnu bazu.",
                "Jallezo web unos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                SetBusyState(true, "Odbacivanje web unosa...");

                // Rejection changes nothing locally. If the server refuses, the entry stays
                // listed, and the return still passes through finally.
                WebQuickEntryActionResponse markResult =
                    await _service.MarkRejectedAsync(entry.Id);

                if (!markResult.Success)
                {
                    JallezoMessageBoxCompat.Show(
                        markResult.Message,
                        "Jallezo web unos",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                _entries.Remove(entry);
                ClearSelection();

                TxtStatus.Text = _entries.Count == 0
                    ? "Nema novih web unosa."
                    : "Pronađeno novih web unosa: " + _entries.Count;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to reject web quick entry.", ex);

                JallezoMessageBoxCompat.Show(
                    "Web unos nije moguće odbaciti. Detalji su zapisani u log fajlu.",
                    "Jallezo web unos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Runs on every selection change, including the ones caused by removing or clearing items,
        /// where the null branch disables the action buttons.
        /// </summary>
        private void ShowSelectedDetails()
        {
            WebQuickEntryDto entry = LstUnosi.SelectedItem as WebQuickEntryDto;

            if (entry == null)
            {
                ClearSelection();
                return;
            }

            BtnImportuj.IsEnabled = !_isBusy;
            BtnOdbaci.IsEnabled = !_isBusy;

            // Display turns blank or missing values into "-"; CreatedAtLocalText is shown as
            // given.
            TxtDetalji.Text =
                "Klijent:\n" +
                "  Ime i prezime: " + Display(entry.ClientName) + "\n" +
                "  Telefon: " + Display(entry.Phone) + "\n" +
                "  Email: " + Display(entry.Email) + "\n\n" +
                "Vozilo:\n" +
                "  Registracija: " + Display(entry.Registration) + "\n" +
                "  Marka: " + Display(entry.VehicleMake) + "\n" +
                "  Model: " + Display(entry.VehicleModel) + "\n" +
                "  Godište: " + Display(entry.VehicleYear) + "\n" +
                "  Kilometraža: " + Display(entry.Mileage) + "\n\n" +
                "Opis problema:\n" +
                Display(entry.Description) + "\n\n" +
                "Napomena:\n" +
                Display(entry.Note) + "\n\n" +
                "Status: " + Display(entry.Status) + "\n" +
                "Vrijeme unosa: " + entry.CreatedAtLocalText;
        }

        private void ClearSelection()
        {
            BtnImportuj.IsEnabled = false;
            BtnOdbaci.IsEnabled = false;

            TxtDetalji.Text = "Odaberi web unos iz liste.";
        }

        /// <summary>
        /// Each SaveChangesAsync call commits on its own, so a client or vehicle saved earlier
        /// stays in the database if a later step throws. The work order is always new, even when
        /// the client and vehicle already existed.
        /// </summary>
        private async System.Threading.Tasks.Task<ImportResult>
            ImportEntryIntoLocalDatabaseAsync(WebQuickEntryDto entry)
        {
            string clientName = Clean(entry.ClientName);
            string phone = Clean(entry.Phone);
            string email = Clean(entry.Email);

            string registration = NormalizeRegistration(entry.Registration);
            string vehicleMake = Clean(entry.VehicleMake);
            string vehicleModel = Clean(entry.VehicleModel);
            // ParseInt gives 0 for blank or unreadable text, and 0 later counts as "no value" for
            // both year and mileage.
            int vehicleYear = ParseInt(entry.VehicleYear);
            int mileageFromEntry = ParseInt(entry.Mileage);

            // A blank name is replaced before the lookups, so the name fallback below then
            // searches for this default name.
            if (string.IsNullOrWhiteSpace(clientName))
            {
                clientName = "Web klijent";
            }

            await using var db = new BazaKontekst();

            Klijent klijent = null;

            // A phone match takes priority over a name match.
            if (!string.IsNullOrWhiteSpace(phone))
            {
                klijent = await db.Klijenti
                    .FirstOrDefaultAsync(x => x.Telefon == phone);
            }

            // Falls back to an exact match on the cleaned name when the phone is blank or matched
            // no client.
            if (klijent == null)
            {
                klijent = await db.Klijenti
                    .FirstOrDefaultAsync(x => x.ImePrezime == clientName);
            }

            if (klijent == null)
            {
                klijent = new Klijent
                {
                    ImePrezime = clientName,
                    Telefon = phone,
                    Email = email,
                    Adresa = ""
                };

                db.Klijenti.Add(klijent);
                // Saved now so that klijent.Id holds the generated key before the vehicle and the
                // work order reference it.
                await db.SaveChangesAsync();
            }
            else
            {
                // An existing client is only filled in where its own fields are blank; stored
                // values are never overwritten by web data.
                bool changed = false;

                if (string.IsNullOrWhiteSpace(klijent.ImePrezime) &&
                    !string.IsNullOrWhiteSpace(clientName))
                {
                    klijent.ImePrezime = clientName;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(klijent.Telefon) &&
                    !string.IsNullOrWhiteSpace(phone))
                {
                    klijent.Telefon = phone;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(klijent.Email) &&
                    !string.IsNullOrWhiteSpace(email))
                {
                    klijent.Email = email;
                    changed = true;
                }

                if (changed)
                {
                    await db.SaveChangesAsync();
                }
            }

            Vozilo vozilo = null;

            if (!string.IsNullOrWhiteSpace(registration))
            {
                vozilo = await db.Vozila
                    .FirstOrDefaultAsync(x => x.Registracija == registration);
            }

            // This search runs only when the entry has no registration; a registration that
            // matches nothing goes straight to creating a vehicle. The non-empty make and model
            // conditions mean a blank make or model never matches here. Example: blank
            // registration with make A, model B and year 2010 matches this client's stored A B
            // 2010.
            if (vozilo == null && string.IsNullOrWhiteSpace(registration))
            {
                vozilo = await db.Vozila
                    .FirstOrDefaultAsync(x =>
                        x.KlijentId == klijent.Id &&
                        x.Marka == vehicleMake &&
                        x.Model == vehicleModel &&
                        x.Godiste == vehicleYear &&
                        x.Marka != "" &&
                        x.Model != "");
            }

            if (vozilo == null)
            {
                // "Nepoznato" stands in for a blank make or model. The update branch below treats
                // that word as empty and replaces it once a later entry has a value.
                vozilo = new Vozilo
                {
                    KlijentId = klijent.Id,
                    Marka = string.IsNullOrWhiteSpace(vehicleMake)
                        ? "Nepoznato"
                        : vehicleMake,
                    Model = string.IsNullOrWhiteSpace(vehicleModel)
                        ? "Nepoznato"
                        : vehicleModel,
                    Godiste = vehicleYear,
                    Registracija = registration,
                    BrojSasije = "",
                    Kilometraza = mileageFromEntry
                };

                db.Vozila.Add(vozilo);
                await db.SaveChangesAsync();
            }
            else
            {
                bool changed = false;

                // A vehicle found by registration is not filtered by client. Its owner is set only
                // when it has none, and the work order still gets this entry's client.
                if (!vozilo.KlijentId.HasValue || vozilo.KlijentId <= 0)
                {
                    vozilo.KlijentId = klijent.Id;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(vozilo.Marka) ||
                    vozilo.Marka == "Nepoznato")
                {
                    if (!string.IsNullOrWhiteSpace(vehicleMake))
                    {
                        vozilo.Marka = vehicleMake;
                        changed = true;
                    }
                }

                if (string.IsNullOrWhiteSpace(vozilo.Model) ||
                    vozilo.Model == "Nepoznato")
                {
                    if (!string.IsNullOrWhiteSpace(vehicleModel))
                    {
                        vozilo.Model = vehicleModel;
                        changed = true;
                    }
                }

                if (vozilo.Godiste <= 0 && vehicleYear > 0)
                {
                    vozilo.Godiste = vehicleYear;
                    changed = true;
                }

                if (string.IsNullOrWhiteSpace(vozilo.Registracija) &&
                    !string.IsNullOrWhiteSpace(registration))
                {
                    vozilo.Registracija = registration;
                    changed = true;
                }

                // Mileage only rises: with 120000 stored, an entry of 110000 leaves 120000, and an
                // entry of 130000 updates it to 130000.
                if (mileageFromEntry > 0 && mileageFromEntry > vozilo.Kilometraza)
                {
                    vozilo.Kilometraza = mileageFromEntry;
                    changed = true;
                }

                if (changed)
                {
                    await db.SaveChangesAsync();
                }
            }

            // The work order uses the entry's mileage when positive, otherwise the vehicle's
            // stored value; for example, blank mileage with 120000 stored gives 120000.
            var radniNalog = new RadniNalog
            {
                KlijentId = klijent.Id,
                VoziloId = vozilo.Id,
                Datum = DateTime.Now,
                Kilometraza = mileageFromEntry > 0
                    ? mileageFromEntry
                    : vozilo.Kilometraza,
                Status = "Otvoren",
                Opis = BuildRadniNalogOpis(entry, vozilo)
            };

            db.RadniNalozi.Add(radniNalog);
            await db.SaveChangesAsync();

            AppLogger.Info(
                "Web quick entry imported. " +
                "EntryId=" + entry.Id + ", " +
                "KlijentId=" + klijent.Id + ", " +
                "VoziloId=" + vozilo.Id + ", " +
                "RadniNalogId=" + radniNalog.Id + ", " +
                "Vehicle=" + vozilo.Marka + " " +
                vozilo.Model + " " +
                vozilo.Godiste + " " +
                vozilo.Registracija +
                " km=" + vozilo.Kilometraza);

            return new ImportResult
            {
                KlijentId = klijent.Id,
                VoziloId = vozilo.Id,
                RadniNalogId = radniNalog.Id
            };
        }

        /// <summary>
        /// Records both what the web entry said and what the matched local vehicle holds, so any
        /// differences stay visible on the work order. The email, description and note sections
        /// appear only when present. Description and note are trimmed but, unlike Clean, keep their
        /// inner spacing and line breaks. The final Trim drops the trailing newline.
        /// </summary>
        private static string BuildRadniNalogOpis(
            WebQuickEntryDto entry,
            Vozilo vozilo)
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine("WEB UNOS - unos.example");
            sb.AppendLine();
            sb.AppendLine("Klijent:");
            sb.AppendLine("Ime i prezime: " + Display(entry.ClientName));
            sb.AppendLine("Telefon: " + Display(entry.Phone));

            if (!string.IsNullOrWhiteSpace(entry.Email))
            {
                sb.AppendLine("Email: " + Display(entry.Email));
            }

            sb.AppendLine();
            sb.AppendLine("Vozilo sa web unosa:");
            sb.AppendLine("Registracija: " + Display(entry.Registration));
            sb.AppendLine("Marka: " + Display(entry.VehicleMake));
            sb.AppendLine("Model: " + Display(entry.VehicleModel));
            sb.AppendLine("Godište: " + Display(entry.VehicleYear));
            sb.AppendLine("Kilometraža: " + Display(entry.Mileage));

            sb.AppendLine();
            sb.AppendLine("Vozilo u lokalnoj bazi:");
            sb.AppendLine("Registracija: " + Display(vozilo.Registracija));
            sb.AppendLine("Marka: " + Display(vozilo.Marka));
            sb.AppendLine("Model: " + Display(vozilo.Model));
            sb.AppendLine("Godište: " + (vozilo.Godiste > 0 ? vozilo.Godiste.ToString() : "-"));
            sb.AppendLine("Kilometraža: " + (vozilo.Kilometraza > 0 ? vozilo.Kilometraza.ToString() : "-"));

            if (!string.IsNullOrWhiteSpace(entry.Description))
            {
                sb.AppendLine();
                sb.AppendLine("Opis problema:");
                sb.AppendLine(entry.Description.Trim());
            }

            if (!string.IsNullOrWhiteSpace(entry.Note))
            {
                sb.AppendLine();
                sb.AppendLine("Napomena:");
                sb.AppendLine(entry.Note.Trim());
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Refresh and open follow isBusy directly. Import and reject are re-enabled only while
        /// something is selected, so they stay off after an entry is removed. A null or blank
        /// status leaves the current text, which lets callers set their own message afterwards.
        /// </summary>
        private void SetBusyState(bool isBusy, string? status = null)
        {
            _isBusy = isBusy;
            BtnOsvjezi.IsEnabled = !isBusy;
            BtnOtvoriUnos.IsEnabled = !isBusy;

            if (LstUnosi.SelectedItem is WebQuickEntryDto)
            {
                BtnImportuj.IsEnabled = !isBusy;
                BtnOdbaci.IsEnabled = !isBusy;
            }
            else
            {
                BtnImportuj.IsEnabled = false;
                BtnOdbaci.IsEnabled = false;
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                TxtStatus.Text = status;
            }
        }

        /// <summary>
        /// Null becomes empty, the ends are trimmed, and runs of spaces collapse to one: "  a   b "
        /// gives "a b". Only the space character is collapsed; inner tabs and line breaks are left.
        /// </summary>
        private static string Clean(string value)
        {
            value = value ?? "";
            value = value.Trim();

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }

        /// <summary>
        /// Uppercases, drops all spaces, turns underscores into hyphens and collapses repeated
        /// hyphens: " ab 123__cd " gives "AB123-CD". The lookup and the stored value both use this
        /// form.
        /// </summary>
        private static string NormalizeRegistration(string value)
        {
            value = Clean(value).ToUpperInvariant();
            value = value.Replace(" ", "");
            value = value.Replace("_", "-");

            while (value.Contains("--"))
            {
                value = value.Replace("--", "-");
            }

            return value;
        }

        /// <summary>
        /// Keeps every digit and drops everything else before parsing: "150.000 km" gives 150000
        /// and "-5" gives 5. Blank input, no digits, or a digit run too large for int all give 0.
        /// </summary>
        private static int ParseInt(string value)
        {
            value = Clean(value);

            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            string digits = new string(value.Where(char.IsDigit).ToArray());

            if (string.IsNullOrWhiteSpace(digits))
            {
                return 0;
            }

            int result;

            if (!int.TryParse(digits, out result))
            {
                return 0;
            }

            return result;
        }

        /// <summary>
        /// Used only for displayed text; a value that is blank after cleaning shows as "-".
        /// </summary>
        private static string Display(string value)
        {
            value = Clean(value);

            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            return value;
        }

        /// <summary>
        /// Carries the three generated keys back to the import handler for its success message.
        /// </summary>
        private sealed class ImportResult
        {
            public int KlijentId { get; set; }
            public int VoziloId { get; set; }
            public int RadniNalogId { get; set; }
        }
    }
}
