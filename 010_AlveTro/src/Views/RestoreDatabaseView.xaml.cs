/*
 * Loads the XAML layout and makes a BrowsePathEdit's browse dialog start in the folder already
 * entered in that editor.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DevExpress.Xpf.Editors;
using AlveTro.ViewModels;

namespace AlveTro.Views
{
    public partial class RestoreDatabaseView : UserControl
    {
        public RestoreDatabaseView()
        {
            InitializeComponent();
        }

        private void OnBrowsePathDialogOpening(object sender, DialogOpeningEventArgs e)
        {
            if (sender is not BrowsePathEdit browsePathEdit)
                return;

            // Empty or whitespace input leaves the dialog at its default location.
            if (browsePathEdit.EditValue is not string currentPath || string.IsNullOrWhiteSpace(currentPath))
                return;

            // An existing folder is used as is, a file path such as C:\Backups\db.bak gives
            // C:\Backups, and a root path gives null, so the path itself is used.
            var folderToOpen = System.IO.Directory.Exists(currentPath)
                ? currentPath
                : System.IO.Path.GetDirectoryName(currentPath) ?? currentPath;

            e.DialogParameters.SelectedPath = folderToOpen;
            e.DialogParameters.InitialDirectory = folderToOpen;
            e.Handled = true;
        }
    }
}
