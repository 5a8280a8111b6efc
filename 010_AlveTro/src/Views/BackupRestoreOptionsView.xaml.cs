/*
 * Code-behind for a WPF user control. It handles a tree's Loaded event so that, once the
 * dispatcher runs the queued work, only the first top-level node of a DevExpress TreeViewControl
 * is expanded.
 */
using System;

namespace AlveTro.Views;
using System.Windows.Controls;

/// <summary>
/// Interaction logic for BackupRestoreOptionsView.xaml
/// </summary>
public partial class BackupRestoreOptionsView : UserControl
{
    public BackupRestoreOptionsView()
    {
        InitializeComponent();
    }

    private void OnBackupTreeLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Senders other than a TreeViewControl are ignored.
        if (sender is not DevExpress.Xpf.Grid.TreeViewControl tv) return;

        // The work is queued at Loaded priority instead of running inside the handler. With three
        // nodes, index 0 expands and indexes 1 and 2 collapse. An empty or null node list leaves
        // everything unchanged.
        tv.Dispatcher.BeginInvoke(new Action(() =>
        {
            var nodes = tv.Nodes;
            if (nodes is null || nodes.Count == 0) return;

            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].IsExpanded = i == 0;
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

}
