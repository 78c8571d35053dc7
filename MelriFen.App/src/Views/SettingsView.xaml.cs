using System.Windows.Controls;

namespace MelriFen.App.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The page is built from its XAML; this view adds no code-behind logic.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
