using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelriFen.App.Services;
using MelriFen.App.ViewModels;

namespace MelriFen.App.Views;

/// <summary>
/// The report page. Printing and PDF go through the WebView2 that shows the report, so they live
/// here rather than in the view model.
/// </summary>
public partial class ReportView : UserControl
{
    public ReportView()
    {
        InitializeComponent();
        // Beside the program the browser's profile folder may not be writable (Program Files), so
        // it lives with the app's data. The page's browser process ends with the page.
        Browser.CreationProperties = new() { UserDataFolder = Path.Combine(AppPaths.DataFolder, "WebView2") };
        Unloaded += (_, _) => Browser.Dispose();
    }

    private ReportViewModel ViewModel => (ReportViewModel)DataContext;

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        try
        {
            await Browser.EnsureCoreWebView2Async();
            Browser.CoreWebView2.ShowPrintUI();
            Report("Choose a printer in the print dialog.", error: false);
        }
        catch (Exception ex)
        {
            Report("The report couldn't be printed. " + ex.Message, error: true);
        }
    }

    private async void OnSaveAsPdf(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the report as PDF",
            FileName = ViewModel.SuggestedPdfName,
            InitialDirectory = Path.GetDirectoryName(ViewModel.HtmlPath) ?? "",
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            await Browser.EnsureCoreWebView2Async();
            // PrintToPdfAsync reports failure as false rather than throwing.
            if (await Browser.CoreWebView2.PrintToPdfAsync(dialog.FileName))
                Report("Saved " + dialog.FileName + ".", error: false);
            else
                Report("The PDF couldn't be saved to " + dialog.FileName + ".", error: true);
        }
        catch (Exception ex)
        {
            Report("The PDF couldn't be saved. " + ex.Message, error: true);
        }
    }

    private void Report(string text, bool error)
    {
        ViewModel.Status = text;
        ViewModel.StatusIsError = error;
    }
}
