/*
 * The visual kind of a JallezoDialog, chosen by MapKind from a message box icon and button set.
 */
namespace Jallezo.Wpf.Dialogs;

public enum JallezoDialogKind
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
    Question = 4
}
