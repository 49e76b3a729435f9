using System.Windows;
using RemarkableSync.ViewModels;

namespace RemarkableSync;

public partial class App : Application
{
    private AppViewModel? _viewModel;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Created only now: its constructor uses Application.Current.
        _viewModel = new AppViewModel();
        new MainWindow { DataContext = _viewModel }.Show();
        // Not awaited, so OnStartup returns while boot runs. Its exceptions are not observed here.
        _ = _viewModel.BootAsync();
    }

    private void OnExit(object sender, ExitEventArgs e) => _viewModel?.Shutdown();
}
