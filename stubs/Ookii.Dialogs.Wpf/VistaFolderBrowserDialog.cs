// Stands in for Ookii.Dialogs.Wpf: the folder browser dialog, handed on to WPF's own OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>The chosen folder; when set before ShowDialog, the folder the dialog opens in.</summary>
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog();
            if (!string.IsNullOrWhiteSpace(SelectedPath))
            {
                dialog.InitialDirectory = SelectedPath;
            }

            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
            }

            return result;
        }
    }
}
