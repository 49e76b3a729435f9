using System.Windows;
using System.Windows.Controls;

namespace RemarkableSync;

public partial class FolderPickerWindow : Window
{
    /// <param name="folders">Sorted full paths, "/" first and every parent before its children.</param>
    public FolderPickerWindow(List<string> folders, string current)
    {
        InitializeComponent();
        var items = new Dictionary<string, TreeViewItem>();
        foreach (var path in folders)
        {
            var slash = path.LastIndexOf('/');
            var item = new TreeViewItem { Header = path == "/" ? "/ (top level)" : path[(slash + 1)..], Tag = path, IsExpanded = path == "/" };
            items[path] = item;
            // The parent is the text before the last slash ("/a/b" gives "/a", "/a" gives "/"). It
            // is found only if it came earlier in the list; if not, the item goes at the top
            // level.
            if (path != "/" && items.TryGetValue(slash == 0 ? "/" : path[..slash], out var parent))
                parent.Items.Add(item);
            else
                Tree.Items.Add(item);
            if (path != current) continue;
            item.IsSelected = true;
            // Every ancestor is expanded so the selected folder shows. The chain is already built
            // because parents are added before their children.
            for (var p = item.Parent as TreeViewItem; p is not null; p = p.Parent as TreeViewItem)
                p.IsExpanded = true;
        }
    }

    /// <summary>The selected folder's full path.</summary>
    public string? ChosenPath => (Tree.SelectedItem as TreeViewItem)?.Tag as string;

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
