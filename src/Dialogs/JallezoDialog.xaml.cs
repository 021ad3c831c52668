/*
 * A custom message box window that shows a title, a message and an icon glyph for the dialog kind,
 * and builds its buttons in code from the chosen button set. Each button, when clicked, stores its
 * MessageBoxResult in Result and closes the window, so the caller reads Result after the window
 * has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jallezo.Wpf.Dialogs;

public partial class JallezoDialog : Window
{
    /// <summary>
    /// Stays None when the window is closed without any of its buttons being clicked.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

    public JallezoDialog(string title, string message, JallezoDialogKind kind, JallezoDialogButtons buttons)
    {
        InitializeComponent();

        Title = title;
        TxtNaslov.Text = title;
        TxtPoruka.Text = message;
        // Any kind not named below falls through to the information glyph.
        TxtIkona.Text = kind switch
        {
            JallezoDialogKind.Success => "✔",
            JallezoDialogKind.Warning => "⚠",
            JallezoDialogKind.Error => "✖",
            JallezoDialogKind.Question => "?",
            _ => "ℹ"
        };

        switch (buttons)
        {
            case JallezoDialogButtons.OkCancel:
                DodajDugme("U redu", MessageBoxResult.OK, isDefault: true);
                DodajDugme("Odustani", MessageBoxResult.Cancel, isCancel: true);
                break;

            case JallezoDialogButtons.YesNo:
                DodajDugme("Da", MessageBoxResult.Yes, isDefault: true);
                DodajDugme("Ne", MessageBoxResult.No, isCancel: true);
                break;

            case JallezoDialogButtons.YesNoCancel:
                DodajDugme("Da", MessageBoxResult.Yes, isDefault: true);
                DodajDugme("Ne", MessageBoxResult.No);
                DodajDugme("Odustani", MessageBoxResult.Cancel, isCancel: true);
                break;

            // The single OK button is both the default and the cancel button, so Enter and Esc
            // both end the dialog with OK.
            default:
                DodajDugme("U redu", MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
        }
    }

    /// <summary>
    /// Buttons are added left to right in call order, and each one has a left margin of 8.
    /// IsDefault lets Enter activate the button, and IsCancel lets Esc activate it.
    /// </summary>
    private void DodajDugme(string tekst, MessageBoxResult rezultat, bool isDefault = false, bool isCancel = false)
    {
        var dugme = new Button
        {
            Content = tekst,
            MinWidth = 90,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
            IsDefault = isDefault,
            IsCancel = isCancel
        };

        dugme.Click += (_, __) =>
        {
            Result = rezultat;
            Close();
        };

        PanelDugmad.Children.Add(dugme);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left mouse button is no longer down.
        // The empty catch drops that exception so that a quick click on the header does nothing.
        try { DragMove(); } catch { }
    }
}
