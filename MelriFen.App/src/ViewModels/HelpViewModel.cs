namespace MelriFen.App.ViewModels;

public sealed record HelpPage(string Title, string Text);

/// <summary>The Help page: short notes on each part of the app.</summary>
public sealed class HelpViewModel
{
    public IReadOnlyList<HelpPage> Pages { get; } =
    [
        new("Scanning", "Choose SQL Server, Access or Excel, fill in the source's details and select "
            + "Scan. MelriFen reads the structure and a sample of rows from each table; it never changes "
            + "your data. The report (HTML) and its manifest (JSON) are saved in the report folder."),
        new("The score", "Each area (quality, structure, meaning, sensitivity, freshness, reachability) "
            + "starts at 100 and loses points for every finding, weighted by severity. The overall score "
            + "averages the areas by their weights; an area below the gate threshold caps it."),
        new("Results and reports", "Filter findings by severity, area or text. View report shows the full "
            + "report, which you can open in a browser, print or save as PDF."),
        new("History", "Lists past scans from the default report folder and every folder you have saved "
            + "reports in. Open one to see its results again."),
        new("Settings", "Change the rows sampled per table, the report folder and the scoring weights. "
            + "Changes apply to the next scan."),
        new("License", "Start a free 14-day trial with your email, or enter the key from your purchase "
            + "email. Check now asks the license server for updates; Deactivate frees the license for "
            + "another computer."),
    ];
}
