/*
 * Runs SampleProfiler over a DataTable reader and checks the counts it writes into a TableProfile.
 */
using System.Data;
using MelriFen.Core;

namespace MelriFen.Tests.Core;

public class SampleProfilerTests
{
    // Reads no more than the sample size and matches columns by name in any case.
    [Fact]
    public void Profile_StopsAtSampleSize()
    {
        var data = new DataTable();
        data.Columns.Add("EMAIL", typeof(string));
        foreach (var v in new[] { "a@b.org", "a@b.org", " ", "c@d.org" }) data.Rows.Add(v);
        var table = new TableProfile { Columns = [new() { Name = "Email" }] };

        using var reader = data.CreateDataReader();
        SampleProfiler.Profile(reader, table, sampleSize: 3);

        var email = table.Columns[0];
        Assert.Equal((3, 1), (table.SampledRows, table.DuplicateRows));
        Assert.Equal((1, 1, 2), (email.BlankValues, email.DistinctValues, email.PersonalValues));
    }
}
