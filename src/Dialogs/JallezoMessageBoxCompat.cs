/*
 * Shows a themed JallezoDialog through the same overloads as MessageBox.Show, so calls can be
 * swapped one for one. Every overload funnels into the five-argument form, which fills in
 * "Jallezo" as the caption, OK as the buttons and Information as the icon where they are omitted.
 * That form moves to the UI thread if needed and picks an owner window. It maps the MessageBox
 * button and icon values onto the dialog's own enums and turns a dialog closed without a choice
 * into a default answer. Any exception falls back to the standard MessageBox.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Jallezo.Wpf.Dialogs;

/// <summary>
/// Privremeni kompatibilni helper za postepen prelaz sa MessageBox.Show na JallezoDialog.
/// </summary>
public static class JallezoMessageBoxCompat
{
    public static MessageBoxResult Show(string messageBoxText)
        => Show(null, messageBoxText, "Jallezo", MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Show(string messageBoxText, string caption)
        => Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        => Show(null, messageBoxText, caption, button, MessageBoxImage.Information);

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show(null, messageBoxText, caption, button, icon);

    public static MessageBoxResult Show(Window? owner, string messageBoxText)
        => Show(owner, messageBoxText, "Jallezo", MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption)
        => Show(owner, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);

    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button)
        => Show(owner, messageBoxText, caption, button, MessageBoxImage.Information);

    public static MessageBoxResult Show(Window? owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        try
        {
            var app = Application.Current;
            // When called off the UI thread, the method re-enters itself synchronously on the
            // dispatcher and returns that call's result, since the dialog window must be created
            // on the dispatcher's thread.
            if (app?.Dispatcher is not null && !app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(() => Show(owner, messageBoxText, caption, button, icon), DispatcherPriority.Normal);
            }

            var resolvedOwner = owner;
            // With no owner given, the active visible window is preferred, then the visible main
            // window; if neither exists, the dialog centres on the screen.
            if (resolvedOwner is null && app is not null)
                resolvedOwner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);

            if (resolvedOwner is null && app?.MainWindow is not null && app.MainWindow.IsVisible)
                resolvedOwner = app.MainWindow;

            var buttons = MapButtons(button);
            var kind = MapKind(icon, button);

            var dialog = new JallezoDialog(
                string.IsNullOrWhiteSpace(caption) ? "Jallezo" : caption,
                messageBoxText ?? string.Empty,
                kind,
                buttons)
            {
                WindowStartupLocation = resolvedOwner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
            };

            // An owner passed in by the caller was not checked for visibility above, and WPF
            // rejects a window that has never been shown as an Owner.
            if (resolvedOwner is not null && resolvedOwner.IsVisible)
            {
                dialog.Owner = resolvedOwner;
            }

            dialog.ShowDialog();
            // None means the dialog closed without a button being chosen, so DefaultResult
            // supplies the negative answer for that button set.
            if (dialog.Result == MessageBoxResult.None)
            {
                return DefaultResult(button);
            }

            return dialog.Result;
        }
        catch
        {
            // Fail-safe fallback na standardni MessageBox.Show.
            return MessageBox.Show(messageBoxText, caption, button, icon);
        }
    }

    private static JallezoDialogKind MapKind(MessageBoxImage icon, MessageBoxButton button)
    {
        // Any button set that asks for a choice is shown as a Question whatever the icon, so
        // OKCancel with a Warning icon still maps to Question; the icon only matters for a plain
        // OK.
        if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel || button == MessageBoxButton.OKCancel)
            return JallezoDialogKind.Question;

        // Stop and Hand share Error's enum value, as Exclamation does with Warning, so each pair
        // maps the same way.
        if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand)
            return JallezoDialogKind.Error;
        if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation)
            return JallezoDialogKind.Warning;
        if (icon == MessageBoxImage.Question)
            return JallezoDialogKind.Question;

        return JallezoDialogKind.Info;
    }

    private static JallezoDialogButtons MapButtons(MessageBoxButton button)
    {
        if (button == MessageBoxButton.OKCancel) return JallezoDialogButtons.OkCancel;
        if (button == MessageBoxButton.YesNo) return JallezoDialogButtons.YesNo;
        if (button == MessageBoxButton.YesNoCancel) return JallezoDialogButtons.YesNoCancel;
        // A plain OK, or any other value, falls back to a single OK button.
        return JallezoDialogButtons.Ok;
    }

    private static MessageBoxResult DefaultResult(MessageBoxButton button)
    {
        // The answer for a dialog closed without a choice: Cancel where a Cancel button exists, No
        // for YesNo, and OK otherwise.
        if (button == MessageBoxButton.OKCancel) return MessageBoxResult.Cancel;
        if (button == MessageBoxButton.YesNo) return MessageBoxResult.No;
        if (button == MessageBoxButton.YesNoCancel) return MessageBoxResult.Cancel;
        return MessageBoxResult.OK;
    }
}
