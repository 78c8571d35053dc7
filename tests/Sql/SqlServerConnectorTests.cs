using MelriFen.Connectors;
using MelriFen.Core;
using MelriFen.Core.Rules;
using Microsoft.Data.SqlClient;

namespace MelriFen.Tests.Sql;

[Collection("SqlServerStandIn")]
public sealed class SqlServerConnectorTests(SqlServerStandInFixture server)
{
    [Fact]
    public async Task ScanOfSalesDemoReadsTheSeedAndScoresIt()
    {
        var profile = await new SqlServerConnector(server.ConnectionString("SalesDemo")).ProfileAsync(new ScanOptions(), CancellationToken.None);

        Assert.Equal(("Microsoft SQL Server", "SalesDemo", false), (profile.SourceType, profile.SourceName, profile.EncryptedAtRest));
        // Tables come sorted by full name, and the index lookups below rely on this order.
        Assert.Equal(["dbo.Customers", "sales.ImportLog", "sales.Orders"], profile.Tables.Select(t => t.FullName));
        Assert.All(profile.Tables, t => Assert.Null(t.ProfilingError));
        Assert.Equal([5L, 4L, 6L], profile.Tables.Select(t => t.RowCount));
        // SampledRows equals RowCount for each table, so every row was sampled.
        Assert.Equal([5, 4, 6], profile.Tables.Select(t => t.SampledRows));
        Assert.Equal([true, false, true], profile.Tables.Select(t => t.HasPrimaryKey));
        // Tables[1] is sales.ImportLog, the one table without a primary key; one duplicate row is
        // expected there.
        Assert.Equal(1, profile.Tables[1].DuplicateRows);
        Assert.Equal(["auditor"], profile.UnmaskPrincipals);
        Assert.Equal(1, profile.ForeignKeyCount);

        var customers = profile.Tables[0].Columns.ToDictionary(c => c.Name);
        // The keys follow the order in which the profile lists the columns.
        Assert.Equal(["CustomerId", "FullName", "Email", "Phone", "NationalId"], customers.Keys);
        Assert.True(customers["CustomerId"].IsPrimaryKey);
        Assert.Equal(("nvarchar", 100, true), (customers["FullName"].DataType, customers["FullName"].MaxLength, customers["FullName"].IsNullable));
        Assert.Equal(5, customers["FullName"].DistinctValues);
        // Email carries a dynamic mask, so its unmask grants are checked as well.
        Assert.Equal([new ColumnProtection(ProtectionKind.DynamicMask, "email()")], customers["Email"].Protections);
        Assert.Equal(["support_agent"], customers["Email"].UnmaskPrincipals);
        Assert.Equal("Confidential - GDPR", customers["Phone"].SensitivityLabel);
        Assert.Empty(customers["Phone"].Protections);
        Assert.Equal([new ColumnProtection(ProtectionKind.AlwaysEncrypted, "Deterministic")], customers["NationalId"].Protections);
        // Left out of the sample: nothing measured at all.
        Assert.Equal((0, 0), (customers["NationalId"].DistinctValues, customers["NationalId"].BlankValues));

        var orders = profile.Tables[2].Columns.ToDictionary(c => c.Name);
        // Tables[2] is sales.Orders; only its second column is a foreign key, matching
        // ForeignKeyCount of 1.
        Assert.Equal([false, true, false, false], orders.Values.Select(c => c.IsForeignKey));
        // All 6 sampled rows hold a personal value and the column has no protection, which leads
        // to its High Sensitivity finding.
        Assert.Equal(6, orders["ContactEmail"].PersonalValues);
        Assert.Empty(orders["ContactEmail"].Protections);
        Assert.Equal(2019, orders["OrderDate"].NewestDate?.Year);

        // What the seed calls for, and nothing else: the foreign key, the label on Phone and the
        // encryption of NationalId keep their findings out.
        var findings = ScoringEngine.Score(profile, RuleSet.Default, new ScoringOptions()).Findings;
        // Each finding is rendered as severity, dimension and target and sorted ordinally, so the
        // check does not depend on the order Score returns them in.
        Assert.Equal(
        [
            "High Sensitivity dbo.Customers.Email",
            "High Sensitivity dbo.Customers.FullName",
            "High Sensitivity sales.Orders.ContactEmail",
            "High Structure sales.ImportLog",
            "Low Reachability dbo.Customers.NationalId",
            "Medium Freshness sales.ImportLog",
            "Medium Freshness sales.Orders",
            "Medium Quality sales.ImportLog",
            "Medium Sensitivity SalesDemo",
        ], findings.Select(f => $"{f.Severity} {f.Dimension} {f.Target}").Order(StringComparer.Ordinal));
        // Both UNMASK grants, database and column level, reach the masking finding.
        Assert.Contains("auditor, support_agent may unmask", findings.Single(f => f.Target == "dbo.Customers.Email").Message);
    }

    [Fact]
    public async Task DatabaseThatIsNotThereThrows() =>
        await Assert.ThrowsAsync<SqlException>(() =>
            new SqlServerConnector(server.ConnectionString("NoSuchDb")).ProfileAsync(new ScanOptions(), CancellationToken.None));

    [Fact]
    public async Task CancellationStopsTheScanBetweenTables()
    {
        using var cts = new CancellationTokenSource();
        var reports = new List<string>();
        // The callback cancels on the first message containing "(1 of 3)", so no message for a
        // second table may follow it.
        var progress = new Reports(m => { reports.Add(m); if (m.Contains("(1 of 3)")) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new SqlServerConnector(server.ConnectionString("SalesDemo")).ProfileAsync(new ScanOptions { Progress = progress }, cts.Token));
        // The last report must still be the first table's, proving the cancel took effect before
        // the next table was read.
        Assert.Equal("Reading dbo.Customers (1 of 3)", reports[^1]);
    }

    // Progress<T> posts to the thread pool; this reports in line, so the cancel lands before the next table.
    private sealed class Reports(Action<string> report) : IProgress<string>
    {
        /// <summary>
        /// Calls the action at once on the reporting thread.
        /// </summary>
        public void Report(string value) => report(value);
    }
}
