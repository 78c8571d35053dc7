/*
 * Opens an Access file read-only over OLE DB and builds a SourceProfile from the provider's schema
 * rowsets and a few queries. It records linked table names first, then reads the declared
 * relationships once into two sets: one gives the foreign-key count and the other flags
 * foreign-key columns. For each user table, in name order, it reads primary keys and columns,
 * counts rows, and passes a TOP-N sample of the columns that can be sampled to SampleProfiler. A
 * table that fails keeps its error message and the loop moves on; cancellation is checked between
 * tables.
 */
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Runtime.Versioning;
using MelriFen.Core;

namespace MelriFen.Connectors;

/// <summary>
/// Profiles a Microsoft Access (.accdb/.mdb) file read-only, through the ACE OLE DB provider.
/// Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AccessConnector(string filePath, string provider = "Microsoft.ACE.OLEDB.12.0") : ISourceConnector
{
    private readonly string _filePath = filePath;
    private readonly string _provider = provider;

    /// <summary>Binary and object column types that are not worth sampling.</summary>
    private static readonly HashSet<OleDbType> Unsampleable =
    [
        OleDbType.Binary, OleDbType.VarBinary, OleDbType.LongVarBinary, OleDbType.IUnknown, OleDbType.IDispatch
    ];

    /// <summary>
    /// Task.Run moves the blocking OLE DB work off the caller's thread; the token only stops a task
    /// that has not started yet, and inside Profile it is checked once per table.
    /// </summary>
    public Task<SourceProfile> ProfileAsync(ScanOptions options, CancellationToken cancellationToken) =>
        Task.Run(() => Profile(options, cancellationToken), cancellationToken);

    private SourceProfile Profile(ScanOptions options, CancellationToken ct)
    {
        // Checking before any provider call means a missing path gives a FileNotFoundException,
        // not an OLE DB connection error.
        if (!File.Exists(_filePath))
        {
            throw new FileNotFoundException("Access database not found.", _filePath);
        }

        options.Progress?.Report("Opening the Access database");
        // Mode=Read opens the connection read-only, so profiling cannot change the database. The
        // builder quotes a path that holds a semicolon.
        var builder = new OleDbConnectionStringBuilder { Provider = _provider, DataSource = _filePath, ["Mode"] = "Read" };
        using var conn = new OleDbConnection(builder.ConnectionString);
        conn.Open();

        var profile = new SourceProfile
        {
            SourceType = "Microsoft Access",
            SourceName = Path.GetFileName(_filePath),
        };

        // Linked tables live in another database - their row counts and keys are out of reach.
        profile.LinkedTables.AddRange(TableNames(conn, "LINK"));

        // Declared relationships (None for a database that was built without them).
        var fkReferenced = new HashSet<(string Table, string Column)>();
        // ForeignKeyCount counts distinct child/parent table pairs, not schema rows; two key
        // columns from Orders to Customers add two rows but count as 1.
        var fkTables = new HashSet<(string Child, string Parent)>();
        // Only OleDbException is absorbed here; any other failure reading relationships ends the
        // whole Profile call.
        try
        {
            var fks = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Foreign_Keys, null);
            if (fks is not null)
            {
                foreach (DataRow dr in fks.Rows)
                {
                    var child = Convert.ToString(dr["FK_TABLE_NAME"]) ?? "";
                    fkReferenced.Add((child, Convert.ToString(dr["FK_COLUMN_NAME"]) ?? ""));
                    fkTables.Add((child, Convert.ToString(dr["PK_TABLE_NAME"]) ?? ""));
                }
            }
        }
        catch (OleDbException)
        {
            // No relationship schema rowset - leave the facts at their defaults.
        }
        // The count stays 0 when the relationship rowset is missing or empty.
        profile.ForeignKeyCount = fkTables.Count;

        var tableNames = TableNames(conn, "TABLE");
        var index = 0;
        foreach (var name in tableNames)
        {
            ct.ThrowIfCancellationRequested();
            // The pre-increment makes progress 1-based, for example "Reading Orders (1 of 3)".
            options.Progress?.Report($"Reading {name} ({++index} of {tableNames.Count})");
            var tp = new TableProfile { Schema = "", Name = name };
            // The table is added before any query, so a table that fails still appears in the
            // profile with its ProfilingError set.
            profile.Tables.Add(tp);

            try
            {
                var fullName = Quote(name);

                var pks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The restriction array is catalog, schema, table; the nulls match anything, so
                // only this table's key columns come back.
                var pkSchema = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Primary_Keys, [null, null, name]);
                if (pkSchema is not null)
                {
                    foreach (DataRow row in pkSchema.Rows)
                    {
                        pks.Add(Convert.ToString(row["COLUMN_NAME"]) ?? "");
                    }
                }
                tp.HasPrimaryKey = pks.Count > 0;

                // Sorting by ORDINAL_POSITION keeps the columns in table order; a null rowset
                // gives no columns rather than an exception.
                var cols = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, [null, null, name, null])
                    ?.Rows.Cast<DataRow>().OrderBy(r => Convert.ToInt64(r["ORDINAL_POSITION"]))
                    ?? Enumerable.Empty<DataRow>();

                var sampleable = new List<ColumnProfile>();
                foreach (var row in cols)
                {
                    var colName = Convert.ToString(row["COLUMN_NAME"]) ?? "";
                    // DATA_TYPE holds the numeric OleDbType code; a code the enum does not name
                    // prints as its number in DataType.
                    var oleType = (OleDbType)Convert.ToInt32(row["DATA_TYPE"]);
                    var column = new ColumnProfile
                    {
                        Name = colName,
                        DataType = oleType.ToString(),
                        IsNullable = row["IS_NULLABLE"] is bool b && b,
                        MaxLength = row["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? null : (int)Math.Min(int.MaxValue, Convert.ToInt64(row["CHARACTER_MAXIMUM_LENGTH"])),
                        IsPrimaryKey = pks.Contains(colName),
                        IsForeignKey = fkReferenced.Contains((name, colName)),
                    };
                    tp.Columns.Add(column);
                    // Binary and object columns are still listed in Columns but are left out of
                    // the sample SELECT.
                    if (!Unsampleable.Contains(oleType))
                    {
                        sampleable.Add(column);
                    }
                }

                // COUNT(*) covers the whole table, whatever SampleSize is.
                using (var cmd = new OleDbCommand($"SELECT COUNT(*) FROM {fullName}", conn))
                {
                    cmd.CommandTimeout = options.CommandTimeoutSeconds;
                    tp.RowCount = Convert.ToInt64(cmd.ExecuteScalar());
                }

                // Skipping this when no column can be sampled avoids building "SELECT TOP n
                // FROM", which has an empty column list and is not valid SQL.
                if (tp.RowCount > 0 && sampleable.Count != 0)
                {
                    // TOP keeps the read cheap on huge tables.
                    var sql = $"SELECT TOP {options.SampleSize} {string.Join(", ", sampleable.Select(c => Quote(c.Name)))} FROM {fullName}";
                    using var cmd = new OleDbCommand(sql, conn) { CommandTimeout = options.CommandTimeoutSeconds };
                    using var reader = cmd.ExecuteReader();
                    SampleProfiler.Profile(reader, tp, options.SampleSize);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is stored on this table only, and the loop goes
                // on to the next table.
                tp.ProfilingError = ex.Message;
            }
        }

        return profile;
    }

    /// <summary>Names of user tables ("TABLE") or linked tables ("LINK"), with Access's own system objects and temporary objects excluded.</summary>
    private static List<string> TableNames(OleDbConnection conn, string tableType)
    {
        // The fourth restriction is TABLE_TYPE, so "TABLE" and "LINK" each return only their own
        // kind.
        var schema = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, [null, null, null, tableType]);
        if (schema is null)
        {
            return [];
        }
        return schema.Rows.Cast<DataRow>()
            .Select(r => Convert.ToString(r["TABLE_NAME"]) ?? "")
            .Where(n => n.Length > 0 && !n.StartsWith("MSys", StringComparison.OrdinalIgnoreCase) && !n.StartsWith('~'))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Brackets let names that hold spaces work in SQL, for example "Order Details" becomes "[Order
    /// Details]".
    /// </summary>
    private static string Quote(string identifier) => "[" + identifier + "]";
}
