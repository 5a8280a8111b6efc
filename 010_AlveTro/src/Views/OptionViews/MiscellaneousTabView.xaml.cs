using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Editors;

namespace AlveTro.Views.OptionViews;

public partial class MiscellaneousTabView : UserControl
{
    public MiscellaneousTabView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the browse dialog in the folder of the editor's current path
    /// (or the path itself when it is a folder).
    /// </summary>
    private void OnBrowsePathDialogOpening(object sender, DevExpress.Xpf.Editors.DialogOpeningEventArgs e)
    {
        if (sender is not BrowsePathEdit editor) return;

        var path = editor.EditValue as string;
        // Empty or blank path: the dialog keeps its default start folder.
        if (string.IsNullOrWhiteSpace(path)) return;

        // A file path opens at its containing folder; a root like "C:\" has no parent, so the path
        // itself is used.
        var folder = System.IO.Directory.Exists(path)
            ? path
            : System.IO.Path.GetDirectoryName(path) ?? path;

        e.DialogParameters.SelectedPath   = folder;
        e.DialogParameters.InitialDirectory = folder;
        // Marks the parameters as set so the editor uses this folder.
        e.Handled = true;
    }
}
