using System.Windows;
using System.Windows.Controls;
using MelriFen.App.ViewModels;

namespace MelriFen.App.Views;

public partial class ScanView : UserControl
{
    public ScanView() => InitializeComponent();

    // PasswordBox.Password can't be bound (it isn't a dependency property, so the secret stays
    // out of the binding system); it is passed on as it changes.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanViewModel vm) vm.Password = ((PasswordBox)sender).Password;
    }
}
