// Stand-in for Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult (the Windows API Code
// Pack is not served by any registry): what CommonOpenFileDialog.ShowDialog returns.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel,
    }
}
