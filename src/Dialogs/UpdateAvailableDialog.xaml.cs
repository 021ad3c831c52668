/*
 * Shows the current and new version with release notes in a window that can be dragged by its
 * header. It reports the user's choice through DialogResult: true only for Update, and false for
 * Later or the close button.
 */
using System.Windows;
using System.Windows.Input;

namespace Jallezo.Wpf.Dialogs;

public partial class UpdateAvailableDialog : Window
{
    public UpdateAvailableDialog(string currentVersion, string newVersion, string releaseNotes)
    {
        InitializeComponent();
        // Blank versions are shown as unknown and blank notes as a placeholder. The notes are
        // trimmed so surrounding blank lines are not displayed.
        TxtCurrentVersion.Text = string.IsNullOrWhiteSpace(currentVersion) ? "Nepoznato" : currentVersion;
        TxtNewVersion.Text = string.IsNullOrWhiteSpace(newVersion) ? "Nepoznato" : newVersion;
        TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(releaseNotes) ? "Nema dodatnih napomena." : releaseNotes.Trim();
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is called only while the button is
        // pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
