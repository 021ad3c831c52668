/*
 * The button sets a JallezoDialog can show, from a single OK up to Yes/No/Cancel.
 */
namespace Jallezo.Wpf.Dialogs;

public enum JallezoDialogButtons
{
    Ok = 0,
    OkCancel = 1,
    YesNo = 2,
    YesNoCancel = 3
}
