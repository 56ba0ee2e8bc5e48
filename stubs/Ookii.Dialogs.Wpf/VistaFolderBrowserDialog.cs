// Stand-in for the folder dialog of the Ookii.Dialogs.Wpf library, which NuGet does not serve here.
// It has only the members CTExplore calls and hands on to Windows Forms' FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = Description;
                dialog.SelectedPath = SelectedPath ?? string.Empty;
                bool chosen = dialog.ShowDialog() == DialogResult.OK;
                if (chosen)
                {
                    SelectedPath = dialog.SelectedPath;
                }
                return chosen;
            }
        }
    }
}
