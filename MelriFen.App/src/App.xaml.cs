/*
 * Catches exceptions that reach the UI dispatcher, shows their message in a warning box and lets
 * the app keep running.
 */
using System.Windows;
using System.Windows.Threading;

namespace MelriFen.App;

/// <summary>The WPF application. StartupUri in App.xaml points at MainWindow.</summary>
public partial class App : Application
{
    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message +
            "\n\nYour scans and settings are safe. You can keep working.",
            "MelriFen", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled stops WPF from ending the process.
        e.Handled = true;
    }
}
