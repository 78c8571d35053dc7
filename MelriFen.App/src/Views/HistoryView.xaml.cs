using System.Windows.Controls;

namespace MelriFen.App.Views;

public partial class HistoryView : UserControl
{
    /// <summary>
    /// The page is built from its XAML; this view adds no code-behind logic.
    /// </summary>
    public HistoryView() => InitializeComponent();
}
