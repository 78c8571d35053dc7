/*
 * Calls each DefaultRules dimension on small hand-built profiles and compares every finding, by
 * target and severity, against an exact list. Table gives each table a schema, a key and ten
 * sampled rows, and Db declares one foreign key, so a test raises only what it changes. The last
 * test runs the whole RuleSet.Default on an unreadable table.
 */
using MelriFen.Core;
using MelriFen.Core.Rules;

namespace MelriFen.Tests.Core;

public class RuleTests
{
    /// <summary>
    /// RowCount and SampledRows of 10 make every BlankValues figure in these tests a share of ten
    /// rows.
    /// </summary>
    private static TableProfile Table(string name, params ColumnProfile[] columns) =>
        new() { Schema = "dbo", Name = name, HasPrimaryKey = true, RowCount = 10, SampledRows = 10, Columns = [.. columns] };

    private static SourceProfile Db(params TableProfile[] tables) =>
        new() { SourceName = "Db", Tables = [.. tables], ForeignKeyCount = 1 };

    // Every finding as "target:severity", sorted, so a test names each one it expects and no more.
    private static void Expect(IEnumerable<Finding> findings, params string[] expected) =>
        Assert.Equal(expected.Order(), findings.Select(f => $"{f.Target}:{f.Severity}").Order());

    [Fact]
    public void Quality_BlanksDuplicatesMixedTypesAndErrors()
    {
        // Out of ten rows, 1 blank raises nothing, 3 is Low, 5 is Medium and 10 is High. Mixed
        // adds a Medium for values that differ from its Number type.
        var t = Table("T",
            new() { Name = "Few", BlankValues = 1 }, new() { Name = "Some", BlankValues = 3 },
            new() { Name = "Half", BlankValues = 5 }, new() { Name = "All", BlankValues = 10 },
            new() { Name = "Mixed", MixedTypeValues = 2, DominantValueType = "Number" });
        // Duplicate rows and error cells each add one Medium on the table itself, hence
        // dbo.T:Medium twice.
        t.DuplicateRows = 2;
        t.ErrorCells = 1;
        Expect(DefaultRules.Quality(Db(t)),
            "dbo.T.Some:Low", "dbo.T.Half:Medium", "dbo.T.All:High", "dbo.T.Mixed:Medium", "dbo.T:Medium", "dbo.T:Medium");
    }

    [Fact]
    public void Structure_KeysRelationshipsAndSheetShape()
    {
        var a = Table("A");
        a.HasPrimaryKey = false;
        var b = Table("B");
        b.MergedCellRanges = 2;
        b.IsFormalTable = false;
        b.BlankRowsInside = 1;
        var db = Db(a, b);
        db.ForeignKeyCount = 0;
        // A, without a key, is High. B's three findings come from its merged cells, plain range
        // and blank row inside. Db, with no foreign keys, gets Medium.
        Expect(DefaultRules.Structure(db), "dbo.A:High", "dbo.B:Medium", "dbo.B:Low", "dbo.B:Medium", "Db:Medium");

        // A workbook can't declare keys or relationships, so only a missing ID column is raised.
        db.SupportsConstraints = false;
        // With constraints unsupported, A's finding drops to Medium and the source-level
        // relationship finding disappears, while B's sheet-shape findings stay.
        Expect(DefaultRules.Structure(db), "dbo.A:Medium", "dbo.B:Medium", "dbo.B:Low", "dbo.B:Medium");
    }

    [Fact]
    public void Meaning_GeneratedAndCrypticNames()
    {
        // Column3_2 and F1 are Medium, qty is Low and the table name Sheet1 is Low; CustomerName,
        // Id and Order No raise nothing.
        var t = Table("Sheet1", new() { Name = "Column3_2" }, new() { Name = "F1" }, new() { Name = "qty" },
            new() { Name = "CustomerName" }, new() { Name = "Id" }, new() { Name = "Order No" });
        Expect(DefaultRules.Meaning(Db(t)), "dbo.Sheet1:Low", "dbo.Sheet1.Column3_2:Medium", "dbo.Sheet1.F1:Medium", "dbo.Sheet1.qty:Low");
    }

    [Fact]
    public void Sensitivity_UnprotectedPersonalDataMasksAndEncryptionAtRest()
    {
        // The same mask is shared by Notes and Salary, so only the unmask principal separates
        // their outcomes.
        ColumnProtection mask = new(ProtectionKind.DynamicMask, "email()");
        var t = Table("P",
            new() { Name = "Email" },
            new() { Name = "Contact", PersonalValues = 3 },
            new() { Name = "Phone", SensitivityLabel = "Confidential" },
            new() { Name = "Ssn", Protections = [new(ProtectionKind.AlwaysEncrypted, "Deterministic")] },
            new() { Name = "Notes", Protections = [mask] },
            new() { Name = "Salary", Protections = [mask], UnmaskPrincipals = ["analyst"] },
            new() { Name = "Amount" });
        var db = Db(t);
        // This runs on a separate source that has only a non-personal column, so no column finding
        // can mix into the empty result.
        Assert.Empty(DefaultRules.Sensitivity(Db(Table("Q", new ColumnProfile { Name = "Amount" })))); // at rest unknown
        // Setting EncryptedAtRest to false is what adds the source-level Db:Medium below.
        db.EncryptedAtRest = false;
        var findings = DefaultRules.Sensitivity(db).ToList();
        // Email is raised on its name alone and Contact on its sampled personal values. Phone
        // (labelled), Ssn (encrypted) and Amount raise nothing. Masked Notes is Medium, and
        // Salary's mask with an unmask principal is High.
        Expect(findings, "Db:Medium", "dbo.P.Email:High", "dbo.P.Contact:High", "dbo.P.Notes:Medium", "dbo.P.Salary:High");
        Assert.Contains("analyst", findings.Single(f => f.Target == "dbo.P.Salary").Message);
    }

    [Fact]
    public void Freshness_EmptyHiddenAndStale()
    {
        var empty = Table("Empty");
        empty.RowCount = 0;
        var hidden = Table("Hidden");
        hidden.IsHidden = true;
        var old = Table("Old", new() { Name = "Made", NewestDate = new DateTime(2000, 1, 1) }, new() { Name = "Note" });
        // Ten days old raises nothing, while 2000-01-01 makes Old Medium; the undated Note column
        // does not change that. Empty and hidden are Low each.
        var fresh = Table("Fresh", new ColumnProfile { Name = "Made", NewestDate = DateTime.UtcNow.AddDays(-10) });
        Expect(DefaultRules.Freshness(Db(empty, hidden, old, fresh)), "dbo.Empty:Low", "dbo.Hidden:Low", "dbo.Old:Medium");
    }

    // Through the whole default set: a table that couldn't be read is reported once, as unreachable,
    // and not also as empty or keyless.
    [Fact]
    public void Reachability_UnreadableLinkedAndEncrypted()
    {
        // Built without the Table helper, so it has no key, rows or columns, and its duplicate
        // count would otherwise raise a quality finding.
        var broken = new TableProfile { Schema = "dbo", Name = "Broken", ProfilingError = "Permission denied.", DuplicateRows = 3 };
        var secure = Table("Secure", new ColumnProfile { Name = "Card", Protections = [new(ProtectionKind.AlwaysEncrypted, "Randomized")] });
        var db = Db(broken, secure);
        db.LinkedTables.Add("Remote");
        var findings = RuleSet.Default.Evaluate(db).ToList();
        Expect(findings, "dbo.Broken:High", "Remote:Medium", "dbo.Secure.Card:Low");
        Assert.All(findings, f => Assert.Equal(Dimension.Reachability, f.Dimension));
        // The Broken finding is expected first in the evaluated order, quoting the profiling error
        // and then continuing with advice.
        Assert.Contains("Permission denied. Check", findings[0].Message);
    }
}
