using ClosedXML.Excel;
using MelriFen.App.Services;
using MelriFen.Connectors;
using MelriFen.Core;

namespace MelriFen.Tests.App;

/// <summary>The app's services (linked from MelriFen.App) on a real workbook and real settings files.</summary>
public class AppServicesTests
{
    // AppPaths fixes its folders from the user's profile on first use; pointing the profile at a
    // temp folder first keeps settings, scoring and reports out of the real one. GetFolderPath
    // gives "" for a folder that doesn't exist, so both are created.
    static AppServicesTests()
    {
        var home = Directory.CreateTempSubdirectory("melrifen-app-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
    }

    [Fact]
    public async Task ScanOfAWorkbookWritesBothFilesAndHistoryListsIt()
    {
        var workbook = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Customers.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Customers");
            sheet.Cell(1, 1).Value = "CustomerId";
            sheet.Cell(1, 2).Value = "Email";
            for (int i = 2; i <= 20; i++)
            {
                sheet.Cell(i, 1).Value = i;
                sheet.Cell(i, 2).Value = $"person{i}@example.com";
            }
            book.SaveAs(workbook);
        }

        // A blank folder on the scan form means the default reports folder.
        var outcome = await ScanService.RunAsync(new ExcelConnector(workbook),
            new ScanOptions { SampleSize = 100 }, ScoringStore.Load(), AppSettings.EffectiveFolder(""),
            CancellationToken.None);

        Assert.True(File.Exists(outcome.HtmlPath));
        Assert.True(File.Exists(outcome.JsonPath));
        var item = Assert.Single(ReportStore.List(new AppSettings().HistoryFolders()),
            i => i.JsonPath == outcome.JsonPath);
        Assert.Equal("Customers.xlsx", item.Source);
        Assert.Equal(outcome.Result.OverallScore, item.Score);
        Assert.Equal(outcome.HtmlPath, item.HtmlPath);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SettingsKeepReportFoldersAcrossSaveAndLoad(bool remember)
    {
        var settings = new AppSettings { OutputFolder = "/out", RememberOutputFolder = remember };
        for (int i = 0; i < 30; i++) settings.AddReportFolder($"/r/{i}");
        // Trimmed, matched without case, moved to the front; blank adds nothing.
        settings.AddReportFolder(" /R/3 ");
        settings.AddReportFolder("  ");
        settings.Save();

        var loaded = AppSettings.Load();

        // Not remembered: the output folder becomes the newest known report folder instead.
        Assert.Equal(remember ? "/out" : "", loaded.OutputFolder);
        string[] expected = remember ? ["/R/3", "/r/29", "/r/28"] : ["/out", "/R/3", "/r/29"];
        Assert.Equal(expected, loaded.ReportFolders.Take(expected.Length));
        Assert.Equal(25, loaded.ReportFolders.Count);
        Assert.DoesNotContain("/r/3", loaded.ReportFolders);
        Assert.Equal(AppPaths.DefaultReportsFolder, loaded.HistoryFolders().First());
        Assert.Single(loaded.HistoryFolders(), f => f == "/out");
    }
}
