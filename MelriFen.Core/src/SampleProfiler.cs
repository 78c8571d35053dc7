using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelriFen.Core;

/// <summary>
/// Measures a sample of rows for the rules: blanks, distinct values, values that look personal,
/// the newest date per column, and rows that repeat an earlier one.
/// </summary>
public static class SampleProfiler
{
    /// <summary>An email address, a phone number, or a national id such as 123-45-6789.</summary>
    private static readonly Regex PersonalValue = new(
        @"^([^@\s]+@[^@\s]+\.[^@\s]{2,}|\+?[\d\s().-]{7,17}\d|\d{3}-\d{2}-\d{4})$", RegexOptions.Compiled);

    /// <summary>Reads at most <paramref name="sampleSize"/> rows; columns are matched to the table's by name.</summary>
    public static void Profile(IDataReader reader, TableProfile table, int sampleSize)
    {
        var columns = new ColumnProfile?[reader.FieldCount];
        var distinct = new HashSet<string>[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            columns[i] = table.Columns.FirstOrDefault(c => string.Equals(c.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
            distinct[i] = new HashSet<string>(StringComparer.Ordinal);
        }

        var rows = new HashSet<string>(StringComparer.Ordinal);
        var sampled = 0;
        var duplicates = 0;
        while (sampled < sampleSize && reader.Read())
        {
            sampled++;
            var texts = new string?[reader.FieldCount];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                var text = value is null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                texts[i] = text;
                if (columns[i] is not { } column) continue;

                if (string.IsNullOrWhiteSpace(text))
                {
                    column.BlankValues++;
                    continue;
                }
                distinct[i].Add(text);
                if (value is string s && PersonalValue.IsMatch(s.Trim())) column.PersonalValues++;
                var date = value switch
                {
                    DateTime d => d,
                    DateTimeOffset o => o.UtcDateTime,
                    _ => (DateTime?)null,
                };
                if (date is { } newest && (column.NewestDate is null || newest > column.NewestDate)) column.NewestDate = newest;
            }
            // The unit separator can't appear in ordinary values, so joined rows only match when every value does.
            if (!rows.Add(string.Join('\u001f', texts.Select(t => t ?? "\u0000")))) duplicates++;
        }

        table.SampledRows = sampled;
        table.DuplicateRows = duplicates;
        for (var i = 0; i < columns.Length; i++)
        {
            if (columns[i] is { } column) column.DistinctValues = distinct[i].Count;
        }
    }
}
