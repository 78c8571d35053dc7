/*
 * Hosts the license dialog around a view model that decides when the window closes and with what
 * result, and refuses to close it while the view model is busy.
 */
using System.Windows;
using MelriFen.App.ViewModels;

namespace MelriFen.App;

public partial class LicenseWindow : Window
{
    public LicenseWindow(LicenseViewModel viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
        // Setting DialogResult closes a modal window, and usable becomes the value ShowDialog
        // returns.
        viewModel.RequestClose += (_, usable) => DialogResult = usable;
        SourceInitialized += (_, _) => Services.WindowStyling.RequestRoundedCorners(this);

        // Don't let the window vanish while an activation is mid-flight.
        Closing += (_, e) => { if (viewModel.IsBusy) e.Cancel = true; };
    }
}
