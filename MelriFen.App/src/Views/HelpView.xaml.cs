using System.Windows.Controls;

namespace MelriFen.App.Views;

public partial class HelpView : UserControl
{
    /// <summary>
    /// The page is built from its XAML; this view adds no code-behind logic.
    /// </summary>
    public HelpView() => InitializeComponent();
}
