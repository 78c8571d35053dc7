/*
 * Writes an HTML report for a hand-built ScanResult whose names, labels, masks and finding text
 * all contain markup characters. It then checks that the page escapes each one and still renders
 * the protection details.
 */
using MelriFen.Core;
using MelriFen.Reporting;

namespace MelriFen.Tests.Core;

public class ReportTests
{
    [Fact]
    public void Html_EncodesWhatItShows_AndShowsProtection()
    {
        // Each string holds a quote, angle brackets or both, so any field written unencoded would
        // show up raw.
        var column = new ColumnProfile
        {
            Name = "c\"q", SensitivityLabel = "<Secret>",
            Protections = [new(ProtectionKind.DynamicMask, "partial(1,\"x\",0)")], UnmaskPrincipals = ["<analyst>"],
        };
        var result = new ScanResult
        {
            Source = new() { SourceName = "<Db & Co>", SourceType = "SQL Server", EncryptedAtRest = true, Tables = [new() { Name = "T<1>", Columns = [column] }] },
            Rating = "Ready",
            Findings = [new(Severity.High, Dimension.Sensitivity, "T<1>.c\"q", "Use <b> & \"q\".")],
        };
        var path = Path.Combine(Path.GetTempPath(), $"melrifen-{Guid.NewGuid():N}.html");
        HtmlReportWriter.Write(result, path);
        var page = File.ReadAllText(path);
        File.Delete(path);

        Assert.DoesNotContain("<Db", page);
        Assert.DoesNotContain("<b>", page);
        Assert.DoesNotContain("<analyst>", page);
        Assert.Contains("&lt;Db &amp; Co&gt;", page);
        Assert.Contains("Use &lt;b&gt; &amp; &quot;q&quot;.", page);
        Assert.Contains("Encryption at rest: On", page);
        // One row puts the mask function and the label in a single cell, rates a dynamic mask that
        // has an unmask principal as Weak, and lists that principal, all encoded.
        Assert.Contains("<td>Masked: partial(1,&quot;x&quot;,0); Labelled &lt;Secret&gt;</td><td>Weak</td><td>&lt;analyst&gt;</td>", page);
        Assert.DoesNotContain("TRIAL", page);
    }
}
