/*
 * Runs a list of rule functions over a source profile and gathers their findings, with one default
 * rule per scoring dimension. RuleSet only chains the rules it is given, while DefaultRules
 * supplies the six shared rules. Each rule is a lazy iterator that walks the profile's tables and
 * columns and yields findings aimed at a source name, a table's FullName or a "table.column"
 * target. Tables with a ProfilingError are left to Reachability; the other five rules read only
 * tables that were read.
 */
using System.Text.RegularExpressions;

namespace MelriFen.Core.Rules;

/// <summary>A rule reads a profile and reports what it finds.</summary>
public sealed class RuleSet(IReadOnlyList<Func<SourceProfile, IEnumerable<Finding>>> rules)
{
    /// <summary>One rule per dimension; together they read every fact the connectors record.</summary>
    public static RuleSet Default { get; } = new(
        [DefaultRules.Quality, DefaultRules.Structure, DefaultRules.Meaning,
         DefaultRules.Sensitivity, DefaultRules.Freshness, DefaultRules.Reachability]);

    /// <summary>
    /// SelectMany is lazy, so a rule runs only when the caller enumerates. Findings come out in the
    /// order of the rule list, then in table and column order within each rule, and enumerating
    /// twice runs every rule again.
    /// </summary>
    public IEnumerable<Finding> Evaluate(SourceProfile source) => rules.SelectMany(r => r(source));
}

public static class DefaultRules
{
    /// <summary>Names a workbook or import gives a column that had none: Column3, Column3_2.</summary>
    private static readonly Regex GeneratedName = new(@"^(Column|Field|F)\d+(_\d+)?$", RegexOptions.IgnoreCase);

    /// <summary>Excel's own names for a new sheet or table.</summary>
    private static readonly Regex DefaultTableName = new(@"^(Sheet|Table)\d+$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The pattern has no anchors, so it matches inside a longer name: "billing_zip_code" matches
    /// through "zip", and "CustomerEmail" through "email".
    /// </summary>
    private static readonly Regex PersonalName = new(
        @"e-?mail|phone|mobile|ssn|social.?sec|national.?id|passport|birth|dob|address|post.?code|zip|" +
        @"salary|iban|card.?(no|num)|tax.?id|first.?name|last.?name|surname|full.?name",
        RegexOptions.IgnoreCase);

    /// <summary>A sample date older than this says the table may no longer be kept up to date.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);

    // A table that couldn't be read has only default facts, so only Reachability reads it.
    private static IEnumerable<TableProfile> Readable(SourceProfile s) => s.Tables.Where(t => t.ProfilingError is null);

    /// <summary>
    /// Column findings use this "FullName.ColumnName" target, and Reachability builds it the same
    /// way.
    /// </summary>
    private static string At(TableProfile t, ColumnProfile c) => $"{t.FullName}.{c.Name}";

    private static string Kind(TableProfile t) => t.IsFormalTable ? "table" : "sheet";

    public static IEnumerable<Finding> Quality(SourceProfile s)
    {
        foreach (var t in Readable(s))
        {
            // Blank shares divide by SampledRows, so a table with no sampled rows is skipped here
            // rather than dividing by zero.
            if (t.SampledRows > 0)
            {
                foreach (var c in t.Columns)
                {
                    // With 120 sampled rows, 23 blanks (about 0.19) is skipped, 30 (0.25) is Low,
                    // 60 (0.5) is Medium and 120 (1.0) is High.
                    var share = (double)c.BlankValues / t.SampledRows;
                    if (share < 0.2) continue;
                    var severity = share >= 1 ? Severity.High : share >= 0.5 ? Severity.Medium : Severity.Low;
                    yield return new(severity, Dimension.Quality, At(t, c), share >= 1
                        ? "The column is blank in every sampled row. Fill it in or remove it."
                        : $"The column is blank in {share:P0} of sampled rows. Fill in the missing values or say why they're missing.");
                }
            }
            // DuplicateRows counts only the repeats after a row's first appearance, so two
            // identical rows give a count of 1.
            if (t.DuplicateRows > 0)
                yield return new(Severity.Medium, Dimension.Quality, t.FullName,
                    $"{t.DuplicateRows} of {t.SampledRows} sampled rows repeat an earlier row exactly. Remove the duplicates.");
            foreach (var c in t.Columns.Where(c => c.MixedTypeValues > 0))
                yield return new(Severity.Medium, Dimension.Quality, At(t, c),
                    $"{c.MixedTypeValues} values aren't of the column's main type ({c.DominantValueType}). Keep one type of value per column.");
            if (t.ErrorCells > 0)
                yield return new(Severity.Medium, Dimension.Quality, t.FullName,
                    $"{t.ErrorCells} cells hold errors such as #N/A or #DIV/0!. Fix the formulas or clear the cells.");
        }
    }

    public static IEnumerable<Finding> Structure(SourceProfile s)
    {
        foreach (var t in Readable(s))
        {
            // A source that can declare constraints gets the High, primary-key wording. Any other
            // source gets the Medium wording, which asks for an ID column.
            if (!t.HasPrimaryKey)
                yield return s.SupportsConstraints
                    ? new(Severity.High, Dimension.Structure, t.FullName,
                        "The table has no primary key. Declare one so each row can be told apart and joined.")
                    : new(Severity.Medium, Dimension.Structure, t.FullName,
                        "No column identifies each row. Add an ID column with a different value in every row.");
            if (t.MergedCellRanges > 0)
                yield return new(Severity.Medium, Dimension.Structure, t.FullName,
                    $"{t.MergedCellRanges} merged cell ranges. Unmerge them so every row holds its own values.");
            if (!t.IsFormalTable)
                yield return new(Severity.Low, Dimension.Structure, t.FullName,
                    "The data is a plain range, not a formatted table. Format it as a table (Insert > Table) so tools find its headers and extent.");
            if (t.BlankRowsInside > 0)
                yield return new(Severity.Medium, Dimension.Structure, t.FullName,
                    $"{t.BlankRowsInside} blank rows split the data. Delete them so tools don't stop reading early.");
        }
        // This is one finding for the whole source, aimed at its name. The table count includes
        // unreadable tables, and a lone table is exempt because it has nothing to join to.
        if (s.SupportsConstraints && s.Tables.Count > 1 && s.ForeignKeyCount == 0)
            yield return new(Severity.Medium, Dimension.Structure, s.SourceName,
                $"None of the {s.Tables.Count} tables declares a relationship. Add foreign keys so tools know how the tables join.");
    }

    public static IEnumerable<Finding> Meaning(SourceProfile s)
    {
        foreach (var t in Readable(s))
        {
            // The pattern is anchored and needs digits, so "Sheet1" and "Table12" match but
            // "Sheet" or "Sheet1 copy" do not.
            if (DefaultTableName.IsMatch(t.Name))
                yield return new(Severity.Low, Dimension.Meaning, t.FullName,
                    $"'{t.Name}' is a default name. Rename the {Kind(t)} after what it holds.");
            foreach (var c in t.Columns)
            {
                // The else keeps a generated name such as "Column3" from also being reported as
                // cryptic.
                if (GeneratedName.IsMatch(c.Name))
                    yield return new(Severity.Medium, Dimension.Meaning, At(t, c),
                        "The column has no real header, only a generated name. Give it a name that says what it holds.");
                else if (IsCryptic(c.Name))
                    yield return new(Severity.Low, Dimension.Meaning, At(t, c),
                        $"The name '{c.Name}' doesn't say what the column holds. Rename it or describe it in a data dictionary.");
            }
        }
    }

    /// <summary>Cryptic: under three letters (besides id and no), or an abbreviation with no vowels (qty, cstnm).</summary>
    private static bool IsCryptic(string name)
    {
        // Only letters count, in lower case. "Cust_ID2" becomes "custid", and a name made only of
        // digits becomes "", which is cryptic because its length is 0.
        var letters = new string(name.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        if (letters is "id" or "no") return false;
        // "qty" has no vowel, so it is cryptic, since y is not in the vowel list. "x1" is cryptic
        // by length, "amt" passes through its vowel a, and "ID" or "no" are exempt.
        return letters.Length < 3 || !letters.Any(ch => "aeiou".Contains(ch));
    }

    /// <summary>
    /// A column looks personal if SampleProfiler matched any of its sampled values, or if its name
    /// matches, even when no values were sampled.
    /// </summary>
    private static bool LooksPersonal(ColumnProfile c) => c.PersonalValues > 0 || PersonalName.IsMatch(c.Name);

    public static IEnumerable<Finding> Sensitivity(SourceProfile s)
    {
        // This source-level finding is raised once, before any table is read, and only when the
        // value is false.
        if (s.EncryptedAtRest == false)
            yield return new(Severity.Medium, Dimension.Sensitivity, s.SourceName,
                "Encryption at rest is off, so copied database files or backups can be read elsewhere. Turn on Transparent Data Encryption.");
        foreach (var t in Readable(s))
        {
            foreach (var c in t.Columns)
            {
                // Encrypted columns raise no Sensitivity finding. Reachability reports them as Low
                // instead.
                var encrypted = ProtectionInfo.IsEncrypted(c);
                // The else-if means a masked column never gets the unlabelled-personal-data
                // finding, even if its values look personal.
                if (!encrypted && ProtectionInfo.IsMasked(c))
                {
                    // Source-wide and column grants are merged, and a name listed in both appears
                    // once. For example, source "analyst" plus column "analyst" and "etl" gives
                    // "analyst, etl".
                    var unmask = s.UnmaskPrincipals.Concat(c.UnmaskPrincipals).Distinct().ToList();
                    // Masking that someone can undo is High, and masking with no UNMASK grant is
                    // Medium.
                    yield return unmask.Count > 0
                        ? new(Severity.High, Dimension.Sensitivity, At(t, c),
                            $"The column is only masked, and {string.Join(", ", unmask)} may unmask it. Encrypt it, or withdraw the UNMASK grants.")
                        : new(Severity.Medium, Dimension.Sensitivity, At(t, c),
                            "The column is only masked, which hides it from queries but not from anyone granted UNMASK or filtering on its values. Encrypt it if it must stay secret.");
                }
                else if (!encrypted && c.SensitivityLabel is null && LooksPersonal(c))
                    yield return new(Severity.High, Dimension.Sensitivity, At(t, c), c.PersonalValues > 0
                        ? $"{c.PersonalValues} sampled values look like email addresses, phone numbers or ids, and nothing protects or labels the column. Mask or encrypt it, or label it."
                        : "The name suggests personal data, and nothing protects or labels the column. Mask or encrypt it, or label it.");
            }
        }
    }

    public static IEnumerable<Finding> Freshness(SourceProfile s)
    {
        foreach (var t in Readable(s))
        {
            // RowCount is the table's full count, not the sample. The empty, hidden and stale
            // checks are independent, so one table can raise all three.
            if (t.RowCount == 0)
                yield return new(Severity.Low, Dimension.Freshness, t.FullName,
                    $"The {Kind(t)} has no rows. Fill it, or remove it if nothing uses it.");
            if (t.IsHidden)
                yield return new(Severity.Low, Dimension.Freshness, t.FullName,
                    "The sheet is hidden, so people reviewing the workbook may miss it. Unhide it, or remove it if it's no longer used.");
            // Columns with no date are skipped. newest is null when no column holds one, which
            // includes a table with no columns, so the check below stays silent.
            var newest = t.Columns.Max(c => c.NewestDate);
            // A newest date 400 days ago is past the 365-day limit and gives Medium; one 300 days
            // ago gives nothing.
            if (newest is { } date && DateTime.UtcNow - date > StaleAfter)
                yield return new(Severity.Medium, Dimension.Freshness, t.FullName,
                    $"The newest date in the sampled rows is {date:yyyy-MM-dd}, over a year ago. Check that the {Kind(t)} is still kept up to date.");
        }
    }

    public static IEnumerable<Finding> Reachability(SourceProfile s)
    {
        // A trailing period is trimmed so the error fits mid-sentence: "Access denied." reads as
        // "...couldn't be read: Access denied. Check...".
        foreach (var t in s.Tables.Where(t => t.ProfilingError is not null))
            yield return new(Severity.High, Dimension.Reachability, t.FullName,
                $"The {Kind(t)} couldn't be read: {t.ProfilingError!.TrimEnd('.')}. Check that it opens and that the scan's account may read it.");
        // Linked tables are reported by name alone, since no table profile exists for them here.
        foreach (var name in s.LinkedTables)
            yield return new(Severity.Medium, Dimension.Reachability, name,
                "This linked table lives in another source, so tools reading this one can't see its data. Scan that source too, or import the table.");
        // This loop covers every table, including unreadable ones, so an encrypted column is
        // reported wherever its column facts say so.
        foreach (var t in s.Tables)
            foreach (var c in t.Columns.Where(ProtectionInfo.IsEncrypted))
                yield return new(Severity.Low, Dimension.Reachability, At(t, c),
                    "The column is Always Encrypted, so neither the scanner nor tools without the key can read it. Give the tools that need it access to the key.");
    }
}
