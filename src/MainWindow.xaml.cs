using System.Windows;
using System.Windows.Data;
using RemarkableSync.ViewModels;

namespace RemarkableSync;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A row's tablet folder box wrote its edit back (on losing focus): save the pairs.
    /// </summary>
    private void OnRemoteRootEdited(object sender, DataTransferEventArgs e) => ((AppViewModel)DataContext).PersistMappings();
}
