/*
 * Builds a three-sheet workbook on disk and profiles it through ExcelConnector. It then scores the
 * profile with the default rule set, and writes and reads back the HTML and JSON reports, checking
 * each stage against what the sheets hold. The temp folder made for each instance is removed in
 * Dispose, which xUnit calls after the test, so the workbook and both report files leave nothing
 * behind.
 */
using ClosedXML.Excel;
using MelriFen.Connectors;
using MelriFen.Core;
using MelriFen.Core.Rules;
using MelriFen.Reporting;

namespace MelriFen.Tests.Core;

// A workbook through ExcelConnector, the scoring engine and both writers.
public sealed class ExcelScanTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so the workbook and report paths below can use fixed
    /// names without clashing.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("melrifen-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Workbook_IsScoredAndReported()
    {
        var path = Path.Combine(_dir, "Sales.xlsx");
        // The workbook is disposed before profiling, so the file is complete on disk when
        // ExcelConnector opens it.
        using (var wb = new XLWorkbook())
        {
            // A formal table with a key, whose newest date is long past.
            var orders = wb.AddWorksheet("Orders");
            orders.Cell(1, 1).Value = "OrderId"; orders.Cell(1, 2).Value = "Amount"; orders.Cell(1, 3).Value = "Placed";
            for (var i = 1; i <= 3; i++)
            {
                // Dates run from 2015-01-01 to 2015-01-03, so the newest is the third, which the
                // Freshness finding must quote.
                orders.Cell(i + 1, 1).Value = i; orders.Cell(i + 1, 2).Value = i * 10.5; orders.Cell(i + 1, 3).Value = new DateTime(2015, 1, i);
            }
            // CreateTable turns the range into a formal table, which the findings then name
            // Orders.Orders.
            orders.Range("A1:C4").CreateTable("Orders");

            // A plain sheet: a blank row inside, a repeated row, a text among numbers, an error cell,
            // email addresses and a column without a header.
            var contacts = wb.AddWorksheet("Contacts");
            // Rows are the header (with a blank fourth name), Ann, an empty row, Bob twice, then
            // Cy. The empty row lies between data rows, and "n/a" is text in a column whose other
            // values are numbers.
            object?[][] rows =
            [
                ["Name", "Email", "Score", ""],
                ["Ann", "ann@example.com", 5, "x"],
                [null, null, null, null],
                ["Bob", "bob@example.com", "n/a", "y"],
                ["Bob", "bob@example.com", "n/a", "y"],
                ["Cy", "cy@example.com", 7, null],
            ];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < 4; c++)
                    if (rows[r][c] is { } v) contacts.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(v);
            // Cell (6,4) is Cy's fourth column, which the row data left null, so the error
            // replaces no value.
            contacts.Cell(6, 4).Value = XLError.DivisionByZero;

            var old = wb.AddWorksheet("Archive");
            old.Cell(1, 1).Value = "Notes";
            old.Visibility = XLWorksheetVisibility.Hidden;
            wb.SaveAs(path);
        }

        // A sample size of 100 is more than any sheet's row count, so every data row is read.
        var profile = await new ExcelConnector(path).ProfileAsync(new ScanOptions { SampleSize = 100 }, CancellationToken.None);
        var result = ScoringEngine.Score(profile, RuleSet.Default, new ScoringOptions());

        var sheet = profile.Tables.Single(t => t.Name == "Contacts");
        var email = sheet.Columns.Single(c => c.Name == "Email");
        // Of the five rows below the header, 4 are counted as sampled, with the empty row counted
        // as blank inside instead. One sampled row repeats Bob. Email has four personal values but
        // only three distinct ones, because Bob's address appears twice.
        Assert.Equal((4, 1, 1, 4, 3), (sheet.SampledRows, sheet.DuplicateRows, sheet.BlankRowsInside, email.PersonalValues, email.DistinctValues));
        // Columns[2] is Placed, the third header.
        Assert.Equal(new DateTime(2015, 1, 3), profile.Tables.Single(t => t.Name == "Orders").Columns[2].NewestDate);

        // Matches on dimension, exact target and a substring of the message, tying each check
        // below to wording the rules produce.
        bool Has(Dimension d, string target, string text) =>
            result.Findings.Any(f => f.Dimension == d && f.Target == target && f.Message.Contains(text));
        Assert.True(Has(Dimension.Quality, "Contacts.Score", "main type (Number)"));
        Assert.True(Has(Dimension.Quality, "Contacts", "cells hold errors"));
        Assert.True(Has(Dimension.Quality, "Contacts", "repeat an earlier row"));
        Assert.True(Has(Dimension.Structure, "Contacts", "blank rows"));
        Assert.True(Has(Dimension.Structure, "Contacts", "plain range"));
        Assert.True(Has(Dimension.Meaning, "Contacts.Column4", "generated name"));
        Assert.True(Has(Dimension.Sensitivity, "Contacts.Email", "email addresses"));
        Assert.True(Has(Dimension.Freshness, "Orders.Orders", "2015-01-03"));
        Assert.True(Has(Dimension.Freshness, "Archive", "hidden"));
        Assert.DoesNotContain(result.Findings, f => f.Target == "Orders.Orders" && f.Dimension == Dimension.Structure);
        Assert.Equal(100, result.DimensionScores.Single(d => d.Dimension == Dimension.Reachability).Score);
        Assert.Equal(6, result.DimensionScores.Count);
        Assert.InRange(result.OverallScore, 1, 99);

        // The trial flag and notice are set after scoring, so only the writers carry them: the
        // page must show them and the JSON round trip must keep IsTrial.
        result.IsTrial = true;
        result.LicenseNotice = "Trial report: licence notice.";
        var html = Path.Combine(_dir, "r.html");
        var json = Path.Combine(_dir, "r.json");
        HtmlReportWriter.Write(result, html);
        JsonManifestWriter.Write(result, json);

        var page = File.ReadAllText(html);
        Assert.Contains("Sales.xlsx", page);
        Assert.Contains($"<span class=\"score\">{result.OverallScore}</span>", page);
        Assert.Contains("TRIAL", page);
        Assert.Contains("Trial report: licence notice.", page);
        Assert.DoesNotContain("<h2>Protection", page); // a workbook can't tell about encryption at rest
        Assert.Contains("\"Severity\": \"High\"", File.ReadAllText(json));

        // Read returns a nullable result, and the file just written is expected to parse. Findings
        // are compared element by element, and the nested source profile must come back with its
        // counts.
        var back = JsonManifestWriter.Read(json)!;
        Assert.Equal((result.OverallScore, result.Rating, result.ScannedAtUtc, result.Findings.Count), (back.OverallScore, back.Rating, back.ScannedAtUtc, back.Findings.Count));
        Assert.Equal(result.Findings, back.Findings);
        Assert.Equal(4, back.Source.Tables.Single(t => t.Name == "Contacts").Columns[1].PersonalValues);
        Assert.True(back.IsTrial);
    }
}
