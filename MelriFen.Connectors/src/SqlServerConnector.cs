using System.Data;
using Microsoft.Data.SqlClient;
using MelriFen.Core;

namespace MelriFen.Connectors;

/// <summary>
/// Profiles a SQL Server (2016 and later) database read-only, from the sys catalog views and a
/// TOP (n) sample per table.
/// </summary>
public sealed class SqlServerConnector(string connectionString) : ISourceConnector
{
    private readonly string _connectionString = connectionString;

    /// <summary>Binary and spatial column types that are not worth sampling.</summary>
    private static readonly HashSet<string> Unsampleable = new(StringComparer.OrdinalIgnoreCase)
    {
        "binary", "varbinary", "image", "timestamp", "rowversion", "geometry", "geography", "hierarchyid",
    };

    public Task<SourceProfile> ProfileAsync(ScanOptions options, CancellationToken cancellationToken) =>
        Task.Run(() => Profile(options, cancellationToken), cancellationToken);

    private SourceProfile Profile(ScanOptions options, CancellationToken ct)
    {
        options.Progress?.Report("Connecting to SQL Server");
        using var conn = new SqlConnection(_connectionString);
        // A server that can't be reached or a database that isn't there throws here, so the scan
        // fails rather than giving an empty profile.
        conn.Open();

        var profile = new SourceProfile { SourceType = "Microsoft SQL Server", SourceName = conn.Database };
        // is_encrypted is set when Transparent Data Encryption protects the files at rest.
        Read(conn, options, "SELECT d.name, d.is_encrypted FROM sys.databases d WHERE d.database_id = DB_ID();", r =>
        {
            profile.SourceName = r.GetString(0);
            profile.EncryptedAtRest = Convert.ToBoolean(r.GetValue(1));
        });

        options.Progress?.Report("Reading the catalog");
        var tables = new Dictionary<int, TableProfile>();
        Read(conn, options, "SELECT t.object_id, s.name AS schema_name, t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name;", r =>
        {
            var tp = new TableProfile { Schema = r.GetString(1), Name = r.GetString(2) };
            tables[Int(r, 0)] = tp;
            profile.Tables.Add(tp);
        });

        // Columns by (object_id, column_id); the sampleable ones keep their table's order.
        var columns = new Dictionary<(int Table, int Column), ColumnProfile>();
        var sampleable = new Dictionary<TableProfile, List<ColumnProfile>>();
        Read(conn, options, "SELECT c.object_id, c.column_id, c.name, ty.name AS type_name, c.is_nullable, c.max_length, c.is_masked, mc.masking_function, c.encryption_type_desc FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id JOIN sys.types ty ON ty.user_type_id = c.user_type_id LEFT JOIN sys.masked_columns mc ON mc.object_id = c.object_id AND mc.column_id = c.column_id ORDER BY c.object_id, c.column_id;", r =>
        {
            // sys.tables also holds shipped tables, left out of the scan above.
            if (!tables.TryGetValue(Int(r, 0), out var tp)) return;
            var type = r.GetString(3);
            var bytes = Int(r, 5);
            var column = new ColumnProfile
            {
                Name = r.GetString(2),
                DataType = type,
                IsNullable = Convert.ToBoolean(r.GetValue(4)),
                // max_length is in bytes, two per character for the Unicode types, and -1 for (max);
                // other types have no length in characters.
                MaxLength = bytes < 0 ? null : type.ToLowerInvariant() switch
                {
                    "nchar" or "nvarchar" => bytes / 2,
                    "char" or "varchar" => bytes,
                    _ => null,
                },
            };
            if (!r.IsDBNull(6) && Convert.ToBoolean(r.GetValue(6)))
            {
                column.Protections.Add(new ColumnProtection(ProtectionKind.DynamicMask, r.IsDBNull(7) ? "" : r.GetString(7)));
            }
            // encryption_type_desc is DETERMINISTIC or RANDOMIZED, and NULL when not Always Encrypted.
            var encryption = r.IsDBNull(8) ? null : r.GetString(8);
            if (!string.IsNullOrEmpty(encryption))
            {
                column.Protections.Add(new ColumnProtection(ProtectionKind.AlwaysEncrypted,
                    char.ToUpperInvariant(encryption[0]) + encryption[1..].ToLowerInvariant()));
            }
            tp.Columns.Add(column);
            columns[(Int(r, 0), Int(r, 1))] = column;
            // Ciphertext says nothing about the values, so encrypted columns are left out of the
            // sample along with binary and spatial ones.
            if (encryption is null && !Unsampleable.Contains(type))
            {
                (sampleable.TryGetValue(tp, out var list) ? list : sampleable[tp] = []).Add(column);
            }
        });

        Read(conn, options, "SELECT ic.object_id, ic.column_id FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id WHERE i.is_primary_key = 1;", r =>
        {
            if (!columns.TryGetValue((Int(r, 0), Int(r, 1)), out var column)) return;
            column.IsPrimaryKey = true;
            tables[Int(r, 0)].HasPrimaryKey = true;
        });

        // A foreign key over several columns has a row per column, so keys are counted distinct.
        var foreignKeys = new HashSet<int>();
        Read(conn, options, "SELECT fk.object_id, fkc.parent_object_id, fkc.parent_column_id FROM sys.foreign_keys fk JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id;", r =>
        {
            foreignKeys.Add(Int(r, 0));
            // Only the referencing side is marked, as AccessConnector does.
            if (columns.TryGetValue((Int(r, 1), Int(r, 2)), out var column)) column.IsForeignKey = true;
        });
        profile.ForeignKeyCount = foreignKeys.Count;

        // Index 0 is the heap and 1 the clustered index, so each row is counted once, without
        // reading the table.
        Read(conn, options, "SELECT p.object_id, SUM(p.rows) AS row_count FROM sys.partitions p WHERE p.index_id IN (0, 1) GROUP BY p.object_id;", r =>
        {
            if (tables.TryGetValue(Int(r, 0), out var tp)) tp.RowCount = Convert.ToInt64(r.GetValue(1));
        });

        try
        {
            Read(conn, options, "SELECT sc.major_id, sc.minor_id, sc.label FROM sys.sensitivity_classifications sc;", r =>
            {
                if (!r.IsDBNull(2) && columns.TryGetValue((Int(r, 0), Int(r, 1)), out var column)) column.SensitivityLabel = r.GetString(2);
            });
        }
        catch (SqlException)
        {
            // sys.sensitivity_classifications arrived in SQL Server 2019; older servers hold no labels.
        }

        // UNMASK at class 0 reveals every masked column in the database; at class 1 one column,
        // or every column of the table when minor_id is 0.
        Read(conn, options, "SELECT pr.name, p.class, p.major_id, p.minor_id FROM sys.database_permissions p JOIN sys.database_principals pr ON pr.principal_id = p.grantee_principal_id WHERE p.permission_name = @permission AND p.state IN ('G', 'W');", r =>
        {
            var principal = r.GetString(0);
            if (Int(r, 1) == 0)
            {
                profile.UnmaskPrincipals.Add(principal);
            }
            else if (Int(r, 1) == 1 && tables.TryGetValue(Int(r, 2), out var tp))
            {
                foreach (var column in Int(r, 3) == 0 ? tp.Columns
                         : columns.TryGetValue((Int(r, 2), Int(r, 3)), out var one) ? [one] : [])
                {
                    column.UnmaskPrincipals.Add(principal);
                }
            }
        }, new SqlParameter("@permission", SqlDbType.NVarChar, 128) { Value = "UNMASK" });

        var index = 0;
        foreach (var tp in profile.Tables)
        {
            // Cancellation is checked once per table; a table already being read finishes first.
            ct.ThrowIfCancellationRequested();
            options.Progress?.Report($"Reading {tp.FullName} ({++index} of {profile.Tables.Count})");
            try
            {
                // No sample query when the table is empty or no column can be sampled, since the
                // SELECT list would be empty.
                if (tp.RowCount > 0 && sampleable.TryGetValue(tp, out var list))
                {
                    // TOP keeps the read cheap on huge tables.
                    var sql = $"SELECT TOP (@n) {string.Join(", ", list.Select(c => Quote(c.Name)))} FROM {Quote(tp.Schema)}.{Quote(tp.Name)};";
                    using var cmd = new SqlCommand(sql, conn) { CommandTimeout = options.CommandTimeoutSeconds };
                    cmd.Parameters.Add(new SqlParameter("@n", SqlDbType.Int) { Value = options.SampleSize });
                    using var reader = cmd.ExecuteReader();
                    SampleProfiler.Profile(reader, tp, options.SampleSize);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is kept on this table, so one unreadable table
                // does not stop the scan.
                tp.ProfilingError = ex.Message;
            }
        }

        return profile;
    }

    /// <summary>Runs one catalog query and hands each row to <paramref name="row"/>.</summary>
    private static void Read(SqlConnection conn, ScanOptions options, string sql, Action<SqlDataReader> row, params SqlParameter[] parameters)
    {
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = options.CommandTimeoutSeconds };
        cmd.Parameters.AddRange(parameters);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) row(reader);
    }

    // Integer widths differ between catalog columns (smallint, tinyint, int), so values are converted.
    private static int Int(SqlDataReader reader, int ordinal) => Convert.ToInt32(reader.GetValue(ordinal));

    /// <summary>Brackets an identifier, doubling any ] inside it.</summary>
    private static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";
}
