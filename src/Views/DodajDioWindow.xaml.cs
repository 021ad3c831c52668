/*
 * A modal dialog for entering one part line. The name is required; quantity and price are optional
 * and must be non-negative numbers. On valid input it stores a new DioStavka in Dio and sets
 * DialogResult to true, so the caller should read Dio only after ShowDialog returns true. Enter
 * submits and Esc cancels from anywhere in the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Views;

public partial class DodajDioWindow : Window
{
    /// <summary>
    /// Until a successful submit, Dio holds a blank DioStavka, so reading it after a cancel gives
    /// only default values.
    /// </summary>
    public DioStavka Dio { get; private set; } = new DioStavka();

    public DodajDioWindow()
    {
        InitializeComponent();
        // Focus goes to the name box once the window is loaded, so typing can start at once.
        Loaded += (_, __) => TxtNaziv.Focus();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try { DragMove(); } catch { }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Setting DialogResult is valid only on a window opened with ShowDialog; on a window
            // opened with Show it throws.
            DialogResult = false;
            Close();
            return;
        }

        // Enter runs the same validation as the Dodaj button, by calling its handler directly.
        if (e.Key == Key.Enter)
            BtnDodaj_Click(this, new RoutedEventArgs());
    }

    private void BtnOdustani_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnDodaj_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtNaziv.Text))
        {
            JallezoMessageBoxCompat.Show(
                "Naziv dijela je obavezan.",
                "Upozorenje",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TxtNaziv.Focus();
            return;
        }

        // These are the values used when a field is left blank: quantity 1 and price 0.
        var kolicina = 1;
        var cijena = 0m;

        // A blank field keeps its default, while a filled field must parse and be at least zero;
        // zero itself is allowed. Examples: "" gives 1, "3" gives 3, and "-1" or "abc" shows the
        // warning. decimal.TryParse follows the current culture, so whether "12,5" or "12.5" is
        // accepted depends on it.
        if ((!string.IsNullOrWhiteSpace(TxtKolicina.Text) && (!int.TryParse(TxtKolicina.Text, out kolicina) || kolicina < 0)) ||
            (!string.IsNullOrWhiteSpace(TxtCijena.Text) && (!decimal.TryParse(TxtCijena.Text, out cijena) || cijena < 0)))
        {
            JallezoMessageBoxCompat.Show("Količina i cijena moraju biti validni brojevi.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Dio = new DioStavka
        {
            Naziv = TxtNaziv.Text.Trim(),
            Kolicina = kolicina,
            Cijena = cijena
        };

        DialogResult = true;
        Close();
    }
}
