/*
 * Profiles an .xlsx or .xlsm workbook through ClosedXML, after checking that the file exists and
 * has one of those extensions. Each worksheet yields either one TableProfile per formatted Excel
 * table, using its field names as headers, or, if it has none, a single table built from the used
 * range with its first row as headers. ProfileRows reads every data cell once. It tallies a type
 * label per column, counts error cells and blank rows that lie between data rows, and copies the
 * first SampleSize non-empty rows into a DataTable. That DataTable feeds both key inference and
 * SampleProfiler, and Guard confines any failure to the table being profiled.
 */
using System.Data;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MelriFen.Core;

namespace MelriFen.Connectors;

/// <summary>
/// Profiles a .xlsx/.xlsm workbook read-only, cross-platform via ClosedXML.
///
/// Formatted Excel tables are profiled as real tables (formal headers, named table). Sheets without
/// one are treated as single-table ranges whose first row is the header. In both, a column is
/// flagged as a key when its name reads like one and its sampled values are all distinct.
///
/// Only the first <see cref="ScanOptions.SampleSize"/> data rows are kept for sampling. Legacy .xls is not supported.
/// </summary>
public sealed class ExcelConnector(string filePath) : ISourceConnector
{
    private readonly string _filePath = filePath;

    /// <summary>Column like an identifier: id, key, code, number/num/no, #.</summary>
    private static readonly Regex KeyLikeName = new(@"(id|key|code|number|num|no|#)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public Task<SourceProfile> ProfileAsync(ScanOptions options, CancellationToken cancellationToken) =>
        Task.Run(() => Profile(options, cancellationToken), cancellationToken);

    private SourceProfile Profile(ScanOptions options, CancellationToken ct)
    {
        if (!File.Exists(_filePath))
        {
            throw new FileNotFoundException("Workbook not found.", _filePath);
        }

        // The extension is lowercased first, so ".XLSX" is accepted.
        var extension = Path.GetExtension(_filePath).ToLowerInvariant();
        if (extension == ".xls")
        {
            // .xls gets its own message before the general check, which rejects every other
            // extension.
            throw new NotSupportedException("Legacy .xls files aren't supported yet. Open the file in Excel, save it as .xlsx, and scan that copy.");
        }
        if (extension is not (".xlsx" or ".xlsm"))
        {
            throw new NotSupportedException($"Unsupported file type '{extension}'. Use .xlsx or .xlsm.");
        }

        options.Progress?.Report("Opening the workbook");

        // FileShare.ReadWrite so a workbook someone has open still profiles.
        using var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Both the stream and the workbook are disposed when Profile returns, the workbook first.
        using var workbook = new XLWorkbook(stream);

        var profile = new SourceProfile
        {
            SourceType = "Microsoft Excel",
            SourceName = Path.GetFileName(_filePath),
            // An .xlsx has no constraint layer at all.
            SupportsConstraints = false,
        };

        var sheetCount = workbook.Worksheets.Count;
        var sheetIndex = 0;
        foreach (var sheet in workbook.Worksheets)
        {
            ct.ThrowIfCancellationRequested();
            options.Progress?.Report($"Reading sheet {sheet.Name} ({++sheetIndex} of {sheetCount})");

            // Any state other than Visible counts as hidden, including very hidden.
            var hidden = sheet.Visibility != XLWorksheetVisibility.Visible;
            // Merged ranges are listed once per sheet and reused for each table's overlap count.
            var merged = sheet.MergedRanges.ToList();

            // When a sheet has formatted tables, cells outside them are not profiled at all.
            if (sheet.Tables.Any()) // formatted Excel tables
            {
                foreach (var table in sheet.Tables)
                {
                    var tp = new TableProfile
                    {
                        Schema = sheet.Name, // a table's 'owner' is its sheet
                        Name = table.Name,
                        IsFormalTable = true,
                        IsHidden = hidden,
                    };
                    profile.Tables.Add(tp);
                    Guard(tp, () =>
                    {
                        var headers = table.Fields.Select(f => f.Name).ToList();
                        // A merged range counts if it overlaps the table at all, even partly.
                        tp.MergedCellRanges = merged.Count(m => m.Intersects(table));
                        // DataRange leaves out the header row, so only data rows reach
                        // ProfileRows.
                        ProfileRows(tp, headers, table.DataRange.Rows(), options);
                    });
                }
            }
            else // a plain region acting as one table, its first row the header
            {
                var used = sheet.RangeUsed();
                // An empty sheet has no used range and produces no TableProfile.
                if (used is not null)
                {
                    // Plain ranges get an empty Schema, while formal tables carry their sheet name
                    // as Schema.
                    var tp = new TableProfile { Schema = "", Name = sheet.Name, IsFormalTable = false, IsHidden = hidden };
                    profile.Tables.Add(tp);
                    Guard(tp, () =>
                    {
                        var cols = used.ColumnCount();
                        var headerRow = used.FirstRow();
                        // Cell positions are 1-based within the used range; blank or duplicate
                        // headers are fixed later by CleanHeaders.
                        var headers = Enumerable.Range(1, cols).Select(c => headerRow.Cell(c).GetString()).ToList();
                        tp.MergedCellRanges = merged.Count(m => m.Intersects(used));
                        // A used range that holds only a header row yields no data rows; Range(2,
                        // 1, …) counts from the used range, not from the sheet.
                        IEnumerable<IXLRangeRow> dataRows = used.RowCount() < 2
                            ? Enumerable.Empty<IXLRangeRow>()
                            : used.Range(2, 1, used.RowCount(), cols).Rows();
                        ProfileRows(tp, headers, dataRows, options);
                    });
                }
            }
        }

        return profile;
    }

    private static void Guard(TableProfile t, Action action)
    {
        try { action(); } catch (Exception ex) when (ex is not OperationCanceledException) { t.ProfilingError = ex.Message; }
    }

    /// <summary>Headers + rows -> profile. Types are read from the cells themselves, not parsed from text.</summary>
    private static void ProfileRows(TableProfile t, List<string> rawHeaders, IEnumerable<IXLRangeRow> rows, ScanOptions options)
    {
        var headers = CleanHeaders(rawHeaders);
        var width = headers.Count;

        // Only the first SampleSize data rows are kept for the sample reader.
        var sample = new DataTable();
        foreach (var h in headers)
        {
            // Object-typed columns keep each cell's own value (double, DateTime, bool, string) for
            // SampleProfiler and InferKey.
            sample.Columns.Add(h, typeof(object));
        }

        // There is one dictionary per column, mapping a type label to its count; only cells that
        // get a label are counted.
        var typeTally = new Dictionary<string, int>[width];
        for (var c = 0; c < width; c++)
        {
            typeTally[c] = [];
        }

        long dataRows = 0;
        var emptyWithin = 0;
        // Blank rows are held here until a later data row proves they are inside the data.
        var pendingEmpty = 0; // blank rows between data rows show the workbook's real shape

        foreach (var row in rows)
        {
            var values = new object[width];
            var rowEmpty = true;
            for (var c = 0; c < width; c++)
            {
                object value = DBNull.Value;
                string? type = null;

                try
                {
                    var cell = row.Cell(c + 1);
                    // Blank cells and any type not listed keep DBNull and no type, so on their own
                    // they leave the row empty.
                    switch (cell.DataType)
                    {
                        // An error cell makes the row non-empty but adds no value and no type to
                        // the tally.
                        case XLDataType.Error:
                            t.ErrorCells++;
                            rowEmpty = false;
                            break;
                        case XLDataType.Number:
                            value = cell.GetDouble();
                            type = "Number";
                            break;
                        case XLDataType.Text:
                        {
                            var text = cell.GetText();
                            value = text;
                            // Text that is only whitespace is still stored as the value, but it is
                            // not tallied, so a row of spaces counts as empty.
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                type = "Text";
                            }
                            break;
                        }
                        case XLDataType.Boolean:
                            value = cell.GetBoolean();
                            type = "Boolean";
                            break;
                        case XLDataType.DateTime:
                            value = cell.GetDateTime();
                            type = "Date";
                            break;
                        case XLDataType.TimeSpan:
                            value = cell.GetTimeSpan();
                            type = "Time";
                            break;
                    }
                }
                catch (Exception)
                {
                    // A cell that throws while being read is counted like an error cell.
                    t.ErrorCells++;
                    rowEmpty = false;
                }

                if (type is not null)
                {
                    rowEmpty = false;
                    typeTally[c][type] = typeTally[c].GetValueOrDefault(type) + 1;
                }
                values[c] = value;
            }

            if (rowEmpty)
            {
                pendingEmpty++;
                continue;
            }

            // Trailing blanks never reach emptyWithin. For example, the sequence data, blank,
            // blank, data, blank gives 2 blank rows inside and 2 data rows.
            emptyWithin += pendingEmpty; // keep only blanks that fall between data rows
            pendingEmpty = 0;
            dataRows++;

            // RowCount counts every data row, but the sample stops growing at SampleSize.
            if (sample.Rows.Count < options.SampleSize)
            {
                sample.Rows.Add(values);
            }
        }

        t.RowCount = dataRows;
        t.BlankRowsInside = emptyWithin;
        // The key is inferred from the sample only, not from every row.
        var key = InferKey(sample);
        t.HasPrimaryKey = key is not null;

        for (var c = 0; c < width; c++)
        {
            var tally = typeTally[c];
            var nonBlank = tally.Values.Sum();
            // The dominant type is the label with the highest count; a column with no tallied
            // cells gets "Blank".
            var dominant = nonBlank == 0 ? null : tally.MaxBy(kv => kv.Value).Key;
            t.Columns.Add(new ColumnProfile
            {
                Name = headers[c],
                DataType = dominant ?? "Blank",
                IsNullable = true,
                IsPrimaryKey = headers[c] == key,
                NonBlankValues = nonBlank,
                MixedTypeValues = dominant is null ? 0 : nonBlank - tally[dominant],
                DominantValueType = dominant,
            });
        }

        if (sample.Rows.Count > 0)
        {
            using var reader = sample.CreateDataReader();
            SampleProfiler.Profile(reader, t, options.SampleSize);
        }
    }

    /// <summary>Blank header -> ColumnN, duplicates suffixed. Cheaper to do now than to fight later.</summary>
    private static List<string> CleanHeaders(List<string> raw)
    {
        // Comparison ignores case, so "ID" and "id" collide and the second becomes "id_2".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            // Blank headers are named by position; for example, ["", "Name", "name"] becomes
            // Column1, Name, name_2.
            var name = string.IsNullOrWhiteSpace(raw[i]) ? $"Column{i + 1}" : raw[i].Trim();
            var unique = name;
            // Suffixes count up from 2 until the name is new, so a generated or suffixed name that
            // clashes with a real header is also renamed.
            for (var n = 2; !seen.Add(unique); n++)
            {
                unique = $"{name}_{n}";
            }
            result.Add(unique);
        }
        return result;
    }

    /// <summary>First key-like header whose sampled values are non-blank and all distinct, else null. First column wins ties.</summary>
    private static string? InferKey(DataTable sample)
    {
        // Fewer than two sample rows cannot show that values are distinct, so no key is inferred.
        if (sample.Rows.Count < 2)
        {
            return null;
        }

        foreach (DataColumn col in sample.Columns)
        {
            if (!KeyLikeName.IsMatch(col.ColumnName))
            {
                continue;
            }
            // Values are compared as invariant-culture strings, so the number 1 and the text "1"
            // count as the same value.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var unique = true;
            foreach (DataRow row in sample.Rows)
            {
                var value = row[col];
                var text = value is DBNull ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                // A single blank or repeated value rules the column out.
                if (string.IsNullOrWhiteSpace(text) || !seen.Add(text))
                {
                    unique = false;
                    break;
                }
            }
            if (unique)
            {
                // Columns are checked in header order, so the first key-like column that qualifies
                // is chosen.
                return col.ColumnName;
            }
        }

        return null;
    }
}
