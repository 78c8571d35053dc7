using System.Windows.Controls;

namespace MelriFen.App.Views;

public partial class ResultsView : UserControl
{
    /// <summary>
    /// The page is built from its XAML; this view adds no code-behind logic.
    /// </summary>
    public ResultsView() => InitializeComponent();
}
