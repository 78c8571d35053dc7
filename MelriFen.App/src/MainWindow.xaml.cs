using System.Windows;
using MelriFen.App.Services;
using MelriFen.App.ViewModels;

namespace MelriFen.App;

/// <summary>The shell: navigation, the current page and the footer. Starts the licence.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();

        // The page view models read the licence as they are built, so it is loaded first.
        var manager = AppLicensing.Manager;
        manager.Initialize();
        _viewModel = new MainViewModel();
        _viewModel.UpdateLicenseText();
        DataContext = _viewModel;

        // A refresh finishes off the UI thread, so its change is passed to the dispatcher.
        manager.StatusChanged += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            _viewModel.UpdateLicenseText();
            _viewModel.SettingsPage.LoadLicense();
        });
        _viewModel.LicenseDialogRequested += (_, _) =>
            new LicenseWindow(new LicenseViewModel(_viewModel.Settings)) { Owner = this }.ShowDialog();

        SourceInitialized += (_, _) => WindowStyling.RequestRoundedCorners(this);
        if (manager.RefreshDue) _ = RefreshQuietlyAsync();
    }

    private static async Task RefreshQuietlyAsync()
    {
        try
        {
            await AppLicensing.Manager.RefreshAsync();
        }
        catch (Exception)
        {
            // The app works offline on its cached licence; the next launch tries again.
        }
    }

    private void OnAbout(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
}
