// Stand-in for Microsoft.WindowsAPICodePack's open-file dialog: hands on to the WinForms folder or file dialog.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        /// <summary>Picks a folder instead of a file.</summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>The folder or file chosen.</summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    return Result(dialog.ShowDialog(), dialog.SelectedPath);
                }
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                return Result(dialog.ShowDialog(), dialog.FileName);
            }
        }

        private CommonFileDialogResult Result(DialogResult result, string path)
        {
            if (result != DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = path;
            return CommonFileDialogResult.Ok;
        }
    }
}
