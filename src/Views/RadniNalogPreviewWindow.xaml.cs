/*
 * Shows one work order as a printable HTML page inside a WebView2 control, with buttons to print
 * it or save it as a PDF. When the window loads, InitializeAsync makes sure the WebView2 core is
 * ready, reads the order and its related client, vehicle, service and part rows from the database,
 * and turns them into a single HTML string with BuildHtml. The issuing workshop's header data
 * comes from the locally stored license state. The print and PDF handlers share the _isPrinting
 * flag and the button lock, so only one output operation runs at a time and the window cannot be
 * closed during it.
 */
using Jallezo.Wpf.Data;
using Jallezo.Wpf.Models;
using Jallezo.Wpf.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Jallezo.Wpf.Dialogs;

namespace Jallezo.Wpf.Views
{
    public partial class RadniNalogPreviewWindow : Window
    {
        /// <summary>
        /// Primary key of the order to show. It is fixed at construction and used for the query,
        /// the log messages and the default PDF file name.
        /// </summary>
        private readonly int _nalogId;
        /// <summary>
        /// Re-entry guard for InitializeAsync. It matters because Loaded can fire more than once,
        /// for example when the window is re-attached to the visual tree.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Shared busy flag for BtnPrint_Click and BtnPdf_Click. BtnZatvori_Click also checks it,
        /// so the window cannot be closed while an output operation is in progress.
        /// </summary>
        private bool _isPrinting = false;

        public RadniNalogPreviewWindow(int nalogId)
        {
            InitializeComponent();
            _nalogId = nalogId;
            // Loading is deferred to the Loaded event rather than done in the constructor, so the
            // WebView2 control is already part of the window when it is initialized.
            Loaded += RadniNalogPreviewWindow_Loaded;
        }

        private async void RadniNalogPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // If a load is already running, a second Loaded event returns immediately instead of
            // starting a parallel load and navigation.
            if (_isLoading)
                return;

            _isLoading = true;

            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The buttons stay disabled until the finally block, so Print, PDF and Close
                // cannot be used before the page has been rendered.
                SetButtonsEnabled(false);

                // CoreWebView2 stays null until it is initialized, so this has to complete before
                // NavigateToString and before any script or print call.
                await EnsureWebViewReadyAsync();

                var nalog = await LoadRadniNalogAsync(_nalogId);
                // A missing row does not throw. LoadRadniNalogAsync returns null, and the window
                // warns the user and closes itself.
                if (nalog == null)
                {
                    JallezoMessageBoxCompat.Show(
                        "Nalog nije pronađen.",
                        "Jallezo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    Close();
                    return;
                }

                var html = BuildHtml(nalog);
                // The whole document, styles included, is passed inline as a string, so the page
                // depends on no external files.
                PreviewWebView.NavigateToString(html);

                stopwatch.Stop();
                AppLogger.Info($"RadniNalogPreviewWindow initialized in {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AppLogger.Error($"Failed to initialize RadniNalogPreviewWindow after {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.", ex);

                JallezoMessageBoxCompat.Show(
                    "Greška pri otvaranju preview-a.\n\nDetalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Close();
            }
            finally
            {
                // This runs on every path, including after Close(), so the wait cursor is never
                // left stuck globally and the guard is released.
                SetButtonsEnabled(true);
                Mouse.OverrideCursor = null;
                _isLoading = false;
            }
        }

        private async Task EnsureWebViewReadyAsync()
        {
            // Skipping the call when the core already exists lets the print and PDF handlers reuse
            // this method cheaply after the initial load.
            if (PreviewWebView.CoreWebView2 != null)
                return;

            await PreviewWebView.EnsureCoreWebView2Async();
        }

        private async Task<RadniNalog?> LoadRadniNalogAsync(int nalogId)
        {
            // Each call gets its own short-lived context, which is disposed once the query has
            // completed.
            using var db = new BazaKontekst();

            // AsNoTracking fits a read-only preview. The four Include calls load the client, the
            // vehicle and both line collections up front, because BuildHtml sums and iterates them
            // after the context has already been disposed. FirstOrDefaultAsync returns null when
            // no order has the given Id.
            return await db.RadniNalozi
                .AsNoTracking()
                .Include(x => x.Klijent)
                .Include(x => x.Vozilo)
                .Include(x => x.Servisi)
                .Include(x => x.Dijelovi)
                .FirstOrDefaultAsync(x => x.Id == nalogId);
        }

        private string BuildHtml(RadniNalog n)
        {
            // Workshop identity comes from the local license state, and that state may be null.
            // Every field therefore falls back to an empty string, and the name falls back through
            // three fields to the literal default.
            var local = LocalLicenseStore.LoadState();
            // The literal last argument guarantees a non-empty name. If all three stored names are
            // blank or whitespace, the result is "Autoservis".
            var serviceName = FirstNotEmpty(local?.ServiceName, local?.CompanyName, local?.ClientName, "Autoservis");
            var serviceAddress = local?.ServiceAddress ?? "";
            var serviceCity = local?.ServiceCity ?? "";
            var servicePhone = local?.ServicePhone ?? "";
            var serviceEmail = local?.ServiceEmail ?? "";
            var serviceJib = local?.Jib ?? "";
            var serviceMbs = local?.Mbs ?? "";
            var servicePdv = local?.PdvNumber ?? "";

            // Labour is hours times rate and parts are quantity times price. For example, one
            // service with Cijena 25 and Sati 1.5 plus one part with Cijena 10 and Kolicina 3
            // gives 37.50 + 30.00 = 67.50 as the grand total. The same products are repeated per
            // row below, so the row totals and the summary agree.
            var ukupnoUsluge = n.Servisi.Sum(x => x.Cijena * x.Sati);
            var ukupnoDijelovi = n.Dijelovi.Sum(x => x.Cijena * x.Kolicina);
            var ukupno = ukupnoUsluge + ukupnoDijelovi;

            // Each service becomes one four-cell table row. The "0.##" format drops trailing
            // zeros, so 1.50 hours prints as "1.5". Because interpolation uses the current
            // culture, the decimal separator follows the machine's settings.
            var servisniRedovi = string.Join("", n.Servisi.Select(s =>
            $@"
<tr>
    <td>{Encode(s.Naziv)}</td>
    <td class='num'>{s.Sati:0.##}</td>
    <td class='num'>{s.Cijena:0.00} KM</td>
    <td class='num'>{(s.Sati * s.Cijena):0.00} KM</td>
</tr>"));

            var dijeloviRedovi = string.Join("", n.Dijelovi.Select(d =>
            $@"
<tr>
    <td>{Encode(d.Naziv)}</td>
    <td class='num'>{d.Kolicina}</td>
    <td class='num'>{d.Cijena:0.00} KM</td>
    <td class='num'>{(d.Kolicina * d.Cijena):0.00} KM</td>
</tr>"));

            // string.Join over an empty sequence returns an empty string. That case is replaced by
            // a single placeholder row whose colspan of 4 matches the four table columns.
            if (string.IsNullOrWhiteSpace(servisniRedovi))
                servisniRedovi = "<tr><td colspan='4' class='muted'>Nema unesenih usluga.</td></tr>";

            if (string.IsNullOrWhiteSpace(dijeloviRedovi))
                dijeloviRedovi = "<tr><td colspan='4' class='muted'>Nema unesenih dijelova.</td></tr>";

            // The order number combines the year of the order date with the Id padded to five
            // digits. For example, Id 42 prints as "RN-<year>-00042".
            var brojNaloga = $"RN-{n.Datum:yyyy}-{n.Id:00000}";
            // The text is HTML-encoded first and only then has its line breaks replaced with br
            // tags, so the inserted tags are not escaped. CRLF is replaced before a bare LF so
            // that a Windows line break turns into exactly one tag.
            var opis = Encode(string.IsNullOrWhiteSpace(n.Opis) ? "-" : n.Opis)
                           .Replace("\r\n", "<br/>")
                           .Replace("\n", "<br/>");

            // Blank parts are dropped before joining, so a missing city or address leaves no
            // dangling separator. Each tax or contact value gets its label only when it is
            // present, and a null entry is skipped by JoinNonEmpty.
            var serviceLine1 = Encode(JoinNonEmpty(", ", serviceAddress, serviceCity));
            var serviceLine2 = Encode(JoinNonEmpty("   •   ",
                !string.IsNullOrWhiteSpace(serviceJib) ? "JIB: " + serviceJib : null,
                !string.IsNullOrWhiteSpace(serviceMbs) ? "MBS: " + serviceMbs : null,
                !string.IsNullOrWhiteSpace(servicePdv) ? "PDV: " + servicePdv : null));
            var serviceLine3 = Encode(JoinNonEmpty("   •   ",
                !string.IsNullOrWhiteSpace(servicePhone) ? "Tel: " + servicePhone : null,
                !string.IsNullOrWhiteSpace(serviceEmail) ? "Email: " + serviceEmail : null));

            // If only one of make or model is set, the result has no extra space. If both are
            // missing, the string is empty, and the template later shows "-".
            var vozilo = JoinNonEmpty(" ", n.Vozilo?.Marka, n.Vozilo?.Model);

            var sb = new StringBuilder();
            // Because this is an interpolated verbatim string, every literal CSS brace is doubled.
            // A single brace would be treated as an interpolation hole and would break
            // compilation. In the header block, the second and third workshop lines add their br
            // only when they are non-empty. In the metadata table, a year of zero or less prints
            // as "-".
            sb.Append($@"
<html>
<head>
<meta charset='utf-8' />
<style>
@page {{
    size: A4;
    margin: 12mm;
}}

html, body {{
    margin: 0;
    padding: 0;
    background: #ffffff;
    color: #0f172a;
    font-family: 'Segoe UI', Arial, sans-serif;
    font-size: 12px;
}}

body {{
    padding: 8px;
}}

* {{
    box-sizing: border-box;
}}

.page {{
    width: 100%;
}}

.top {{
    display: flex;
    justify-content: space-between;
    align-items: stretch;
    gap: 22px;
    margin-bottom: 18px;
    page-break-inside: avoid;
}}

.brand {{
    flex: 1;
    border: 1px solid #d7dee7;
    border-radius: 14px;
    padding: 16px 18px;
    background: linear-gradient(180deg, #ffffff 0%, #f8fafc 100%);
}}

.brand-name {{
    font-size: 26px;
    font-weight: 800;
    line-height: 1.1;
    letter-spacing: 0.2px;
    color: #0f172a;
}}

.brand-sub {{
    margin-top: 10px;
    color: #475569;
    line-height: 1.55;
    font-size: 11px;
}}

.docbox {{
    width: 280px;
    border: 2px solid #0f172a;
    border-radius: 16px;
    padding: 14px 16px;
    background: #f8fbff;
    box-shadow: inset 0 0 0 1px #dbeafe;
}}

.docbox-title {{
    font-size: 10px;
    font-weight: 800;
    color: #64748b;
    margin-bottom: 8px;
    text-transform: uppercase;
    letter-spacing: 0.8px;
}}

.docbox-main {{
    font-size: 24px;
    font-weight: 900;
    line-height: 1.1;
    color: #0f172a;
}}

.docbox-sub {{
    margin-top: 10px;
    color: #475569;
    font-size: 11px;
    line-height: 1.45;
}}

.meta-wrap {{
    border: 1px solid #d7dee7;
    border-radius: 14px;
    overflow: hidden;
    margin-bottom: 16px;
    page-break-inside: avoid;
}}

.meta {{
    width: 100%;
    border-collapse: collapse;
}}

.meta td {{
    border: 1px solid #dbe3ec;
    padding: 9px 10px;
    vertical-align: top;
}}

.meta .label {{
    width: 150px;
    background: #f8fafc;
    font-weight: 700;
    color: #334155;
}}

.section-title {{
    margin-top: 16px;
    margin-bottom: 7px;
    font-size: 15px;
    font-weight: 800;
    color: #0f172a;
    page-break-after: avoid;
    letter-spacing: 0.2px;
}}

.note {{
    padding: 12px 14px;
    border: 1px solid #d7dee7;
    border-radius: 12px;
    background: #fbfdff;
    min-height: 50px;
    line-height: 1.58;
    margin-bottom: 14px;
    page-break-inside: avoid;
}}

.table-card {{
    border: 1px solid #d7dee7;
    border-radius: 14px;
    overflow: hidden;
    margin-bottom: 14px;
    page-break-inside: avoid;
}}

.items {{
    width: 100%;
    border-collapse: collapse;
    margin: 0;
}}

.items th, .items td {{
    border: 1px solid #dbe3ec;
    padding: 8px 9px;
}}

.items th {{
    background: #eef4f9;
    text-align: left;
    font-weight: 800;
    color: #1e293b;
}}

.items tr {{
    page-break-inside: avoid;
}}

.num {{
    text-align: right;
    white-space: nowrap;
}}

.totals-wrap {{
    display: flex;
    justify-content: flex-end;
    margin-top: 4px;
    page-break-inside: avoid;
}}

.totals {{
    width: 380px;
    border-collapse: collapse;
    border-radius: 14px;
    overflow: hidden;
}}

.totals td {{
    border: 1px solid #d7dee7;
    padding: 10px 11px;
}}

.totals .label {{
    background: #f8fafc;
    font-weight: 700;
    color: #334155;
}}

.totals .grand td {{
    font-size: 16px;
    font-weight: 900;
    background: #dbeafe;
    color: #0f172a;
}}

.signatures {{
    display: flex;
    justify-content: space-between;
    gap: 30px;
    margin-top: 42px;
    page-break-inside: avoid;
}}

.sign {{
    width: 46%;
    text-align: center;
}}

.sign-line {{
    border-top: 1px solid #0f172a;
    margin-top: 34px;
    padding-top: 8px;
    font-weight: 600;
    color: #334155;
}}

.footer-note {{
    margin-top: 22px;
    padding-top: 9px;
    border-top: 1px dashed #cbd5e1;
    text-align: center;
    color: #64748b;
    font-size: 10px;
    page-break-inside: avoid;
    line-height: 1.5;
}}

.muted {{
    color: #6b7280;
    font-style: italic;
}}

.smallcaps {{
    text-transform: uppercase;
    letter-spacing: 0.7px;
    font-size: 10px;
    color: #64748b;
    font-weight: 700;
}}

@media print {{
    body {{
        padding: 0;
    }}

    .top,
    .meta-wrap,
    .note,
    .table-card,
    .totals-wrap,
    .signatures,
    .footer-note {{
        page-break-inside: avoid;
    }}

    .section-title {{
        page-break-after: avoid;
    }}

    .items thead {{
        display: table-header-group;
    }}

    .items tr,
    .items td,
    .items th {{
        page-break-inside: avoid;
    }}
}}
</style>
</head>
<body>
<div class='page'>

<div class='top'>
    <div class='brand'>
        <div class='smallcaps'>Servis / izdavalac dokumenta</div>
        <div class='brand-name'>{Encode(serviceName)}</div>
        <div class='brand-sub'>
            {serviceLine1}<br/>
            {(string.IsNullOrWhiteSpace(serviceLine2) ? "" : serviceLine2 + "<br/>")}
            {(string.IsNullOrWhiteSpace(serviceLine3) ? "" : serviceLine3)}
        </div>
    </div>

    <div class='docbox'>
        <div class='docbox-title'>Radni nalog</div>
        <div class='docbox-main'>{Encode(brojNaloga)}</div>
        <div class='docbox-sub'>
            <strong>Datum:</strong> {n.Datum:dd.MM.yyyy}<br/>
            <strong>Status:</strong> Aktivni dokument
        </div>
    </div>
</div>

<div class='meta-wrap'>
<table class='meta'>
    <tr>
        <td class='label'>Klijent</td>
        <td>{Encode(n.Klijent?.ImePrezime ?? "-")}</td>
        <td class='label'>Kilometraža</td>
        <td>{n.Kilometraza}</td>
    </tr>
    <tr>
        <td class='label'>Vozilo</td>
        <td>{Encode(string.IsNullOrWhiteSpace(vozilo) ? "-" : vozilo)}</td>
        <td class='label'>Registracija</td>
        <td>{Encode(n.Vozilo?.Registracija ?? "-")}</td>
    </tr>
    <tr>
        <td class='label'>Broj šasije</td>
        <td>{Encode(n.Vozilo?.BrojSasije ?? "-")}</td>
        <td class='label'>Godište</td>
        <td>{(n.Vozilo == null || n.Vozilo.Godiste <= 0 ? "-" : n.Vozilo.Godiste.ToString())}</td>
    </tr>
</table>
</div>

<div class='section-title'>Opis kvara / zahtjeva</div>
<div class='note'>{opis}</div>

<div class='section-title'>Ruke / usluge</div>
<div class='table-card'>
<table class='items'>
    <thead>
        <tr>
            <th>Naziv usluge</th>
            <th style='width:90px'>Sati</th>
            <th style='width:135px'>Satnica (KM)</th>
            <th style='width:150px'>Ukupno</th>
        </tr>
    </thead>
    <tbody>
        {servisniRedovi}
    </tbody>
</table>
</div>

<div class='section-title'>Dijelovi / materijal</div>
<div class='table-card'>
<table class='items'>
    <thead>
        <tr>
            <th>Naziv dijela</th>
            <th style='width:90px'>Količina</th>
            <th style='width:135px'>Cijena (KM)</th>
            <th style='width:150px'>Ukupno</th>
        </tr>
    </thead>
    <tbody>
        {dijeloviRedovi}
    </tbody>
</table>
</div>

<div class='totals-wrap'>
<table class='totals'>
    <tr>
        <td class='label'>Ukupno ruke</td>
        <td class='num'>{ukupnoUsluge:0.00} KM</td>
    </tr>
    <tr>
        <td class='label'>Ukupno dijelovi</td>
        <td class='num'>{ukupnoDijelovi:0.00} KM</td>
    </tr>
    <tr class='grand'>
        <td>UKUPNO ZA NAPLATU</td>
        <td class='num'>{ukupno:0.00} KM</td>
    </tr>
</table>
</div>

<div class='signatures'>
    <div class='sign'>
        <div class='sign-line'>Potpis servisera</div>
    </div>
    <div class='sign'>
        <div class='sign-line'>Potpis klijenta</div>
    </div>
</div>

<div class='footer-note'>
    Dokument generisan iz Jallezo aplikacije • Radni nalog služi kao interni i korisnički servisni dokument.
</div>

</div>
</body>
</html>");

            // Returns the finished HTML document that InitializeAsync passes to NavigateToString.
            return sb.ToString();
        }

        private static string Encode(string value)
        {
            // Null becomes an empty string, so callers can pass optional fields directly. Markup
            // characters in user-entered names and text are escaped before they reach the page.
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. If every
        /// argument is blank, it returns an empty string.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "";
        }

        private static string JoinNonEmpty(string separator, params string[] values)
        {
            // Skips null, empty and whitespace entries and trims the rest before joining. For
            // example, joining "A ", "" and " B" with ", " gives "A, B", and all-blank input gives
            // an empty string.
            return string.Join(separator, values.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // The flag is shared with the PDF handler, so a print request is ignored while a print
            // or export is already running.
            if (_isPrinting)
                return;

            _isPrinting = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SetButtonsEnabled(false);

                // This is called again here because the handler could in principle run when the
                // core is not yet available.
                await EnsureWebViewReadyAsync();
                // Runs the page's own print script, so the print dialog is driven by the browser
                // engine and the @media print rules in the CSS apply.
                await PreviewWebView.CoreWebView2.ExecuteScriptAsync("window.print();");

                stopwatch.Stop();
                AppLogger.Info($"Radni nalog print opened in {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AppLogger.Error($"Radni nalog print failed after {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.", ex);

                JallezoMessageBoxCompat.Show(
                    "Print nije uspio.\n\nDetalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                SetButtonsEnabled(true);
                Mouse.OverrideCursor = null;
                _isPrinting = false;
            }
        }

        private async void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same guard as printing, so an export and a print never overlap.
            if (_isPrinting)
                return;

            _isPrinting = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SetButtonsEnabled(false);

                await EnsureWebViewReadyAsync();

                // Print settings can only be created through the core environment, which is why
                // the WebView readiness step comes first. Turning off the header and footer
                // removes the engine's URL and date lines. Enabling backgrounds keeps the shaded
                // labels and the highlighted grand-total row in the PDF.
                var settings = PreviewWebView.CoreWebView2.Environment.CreatePrintSettings();
                settings.ShouldPrintHeaderAndFooter = false;
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintSelectionOnly = false;
                settings.ScaleFactor = 1.0;

                // The suggested file name uses only the padded Id, for example "RN-00042.pdf" for
                // Id 42. It does not include the year that appears in the on-page number.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"RN-{_nalogId:00000}.pdf",
                    Filter = "PDF (*.pdf)|*.pdf"
                };

                // A cancelled dialog returns from inside the try block. The finally block still
                // re-enables the buttons, clears the cursor and resets the flag.
                if (dialog.ShowDialog(this) != true)
                    return;

                // The boolean result of PrintToPdfAsync is turned into a print status value so
                // that a failure can be logged together with a status name.
                var status = await PreviewWebView.CoreWebView2.PrintToPdfAsync(dialog.FileName, settings)
                    ? CoreWebView2PrintStatus.Succeeded
                    : CoreWebView2PrintStatus.OtherError;

                // The measured time includes however long the user spent in the save dialog.
                stopwatch.Stop();

                // A false result does not throw. It is reported as a warning and a message box,
                // separately from exceptions, which go to the catch block below.
                if (status != CoreWebView2PrintStatus.Succeeded)
                {
                    AppLogger.Warning($"Radni nalog PDF export not completed. Status={status}, NalogId={_nalogId}, Time={stopwatch.ElapsedMilliseconds} ms.");

                    JallezoMessageBoxCompat.Show(
                        "PDF eksport nije dovršen uspješno.",
                        "Jallezo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                AppLogger.Info($"Radni nalog PDF export completed in {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AppLogger.Error($"Radni nalog PDF export failed after {stopwatch.ElapsedMilliseconds} ms. NalogId={_nalogId}.", ex);

                JallezoMessageBoxCompat.Show(
                    "PDF eksport nije uspio.\n\nDetalji su zapisani u log fajlu.",
                    "Jallezo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                SetButtonsEnabled(true);
                Mouse.OverrideCursor = null;
                _isPrinting = false;
            }
        }

        /// <summary>
        /// Closing is blocked while a print or export is running. The button is disabled during
        /// that time anyway, and this check covers any other way the handler might be invoked.
        /// </summary>
        private void BtnZatvori_Click(object sender, RoutedEventArgs e)
        {
            if (_isPrinting)
                return;

            Close();
        }

        /// <summary>
        /// Enables or disables all three action buttons together. It is called with false at the
        /// start of every long operation and with true in each finally block.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            BtnPrint.IsEnabled = enabled;
            BtnPdf.IsEnabled = enabled;
            BtnZatvori.IsEnabled = enabled;
        }
    }
}
