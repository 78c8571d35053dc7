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
        // Set once rather than bound: a page being left loses its DataContext, and a binding would
        // then push null into Source, which WebView2 refuses.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ReportViewModel viewModel) Browser.Source = new Uri(viewModel.HtmlPath);
        };
    }

    private ReportViewModel ViewModel => (ReportViewModel)DataContext;

    private async void OnPrint(object sender, RoutedEventArgs e)
    {
        // Taken before the await: if the user leaves the page meanwhile, DataContext is null.
        var viewModel = ViewModel;
        try
        {
            await Browser.EnsureCoreWebView2Async();
            Browser.CoreWebView2.ShowPrintUI();
            Report(viewModel, "Choose a printer in the print dialog.", error: false);
        }
        catch (Exception ex)
        {
            Report(viewModel, "The report couldn't be printed. " + ex.Message, error: true);
        }
    }

    private async void OnSaveAsPdf(object sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        var dialog = new SaveFileDialog
        {
            Title = "Save the report as PDF",
            FileName = viewModel.SuggestedPdfName,
            InitialDirectory = Path.GetDirectoryName(viewModel.HtmlPath) ?? "",
            Filter = "PDF files (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            await Browser.EnsureCoreWebView2Async();
            // PrintToPdfAsync reports failure as false rather than throwing.
            if (await Browser.CoreWebView2.PrintToPdfAsync(dialog.FileName))
                Report(viewModel, "Saved " + dialog.FileName + ".", error: false);
            else
                Report(viewModel, "The PDF couldn't be saved to " + dialog.FileName + ".", error: true);
        }
        catch (Exception ex)
        {
            Report(viewModel, "The PDF couldn't be saved. " + ex.Message, error: true);
        }
    }

    private static void Report(ReportViewModel viewModel, string text, bool error)
    {
        viewModel.Status = text;
        viewModel.StatusIsError = error;
    }
}
