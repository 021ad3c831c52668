/*
 * A modal dialog that collects a service name and an hours value and, on confirm, exposes them as
 * a new ServisStavka through Servis before closing with a true dialog result. Escape and the
 * cancel button close with false. Enter goes through the same validation as the add button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Jallezo.Wpf.Dialogs;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Views;

public partial class DodajServisWindow : Window
{
    /// <summary>
    /// Starts as an empty item and is replaced only after input passes validation, so callers
    /// should read it only when the dialog returned true.
    /// </summary>
    public ServisStavka Servis { get; private set; } = new ServisStavka();

    public DodajServisWindow()
    {
        InitializeComponent();
        Loaded += (_, __) => TxtNaziv.Focus();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws when the left button is no longer pressed, so any exception is swallowed
        // and the drag is ignored.
        try { DragMove(); } catch { }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
            return;
        }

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
                "Naziv servisa je obavezan.",
                "Upozorenje",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            TxtNaziv.Focus();
            return;
        }

        // A blank hours field keeps this default of 1. Text is parsed with the current culture,
        // and negatives are rejected, so "" gives 1, "2,5" or "2.5" is parsed per culture, and
        // "-1" shows the warning.
        var sati = 1m;

        if (!string.IsNullOrWhiteSpace(TxtSati.Text) && (!decimal.TryParse(TxtSati.Text, out sati) || sati < 0))
        {
            JallezoMessageBoxCompat.Show("Sati moraju biti validan broj.", "Upozorenje", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtSati.Focus();
            return;
        }

        // The price is always set to 50 here, whatever the user entered.
        Servis = new ServisStavka
        {
            Naziv = TxtNaziv.Text.Trim(),
            Sati = sati,
            Cijena = 50m
        };

        DialogResult = true;
        Close();
    }
}
