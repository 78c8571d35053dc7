// One database of the SQL Server stand-in: an in-memory SQLite database run from a seed script, one ATTACHed
// database per schema (so [sales].[Orders] resolves as written) and one named "sys" holding the catalog views,
// built from SQLite's own schema of the seed plus the seed's meta.Facts rows (what SQLite can't hold).
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace MelriFen.Stubs.SqlServer;

// Kind: i int, l bigint, b bit, f float, d datetime2, x varbinary, s nvarchar.
public sealed record Column(string Name, char Kind);
public sealed record Result(Column[] Columns, List<object?[]> Rows, int Affected);

public sealed partial class Database
{
    /// <summary>
    /// Each catalog view here has only the columns listed. SQL Server's sys views carry many more,
    /// so a query naming any other column fails here where SQL Server would run it.
    /// </summary>
    private const string Catalog = """
        CREATE TABLE sys.databases (database_id int, name nvarchar(128), state tinyint, is_encrypted bit);
        CREATE TABLE sys.schemas (schema_id int, name nvarchar(128), principal_id int);
        CREATE TABLE sys.tables (object_id int, name nvarchar(128), schema_id int, type char(2), is_ms_shipped bit);
        CREATE TABLE sys.types (user_type_id int, system_type_id int, name nvarchar(128));
        CREATE TABLE sys.columns (object_id int, column_id int, name nvarchar(128), user_type_id int, system_type_id int,
          max_length smallint, is_nullable bit, is_masked bit, encryption_type int, encryption_type_desc nvarchar(64));
        CREATE TABLE sys.indexes (object_id int, index_id int, name nvarchar(128), type tinyint, is_primary_key bit, is_unique bit);
        CREATE TABLE sys.index_columns (object_id int, index_id int, index_column_id int, column_id int, key_ordinal int);
        CREATE TABLE sys.foreign_keys (object_id int, name nvarchar(128), parent_object_id int, referenced_object_id int);
        CREATE TABLE sys.foreign_key_columns (constraint_object_id int, constraint_column_id int, parent_object_id int,
          parent_column_id int, referenced_object_id int, referenced_column_id int);
        CREATE TABLE sys.partitions (object_id int, index_id int, partition_number int, rows bigint);
        CREATE TABLE sys.masked_columns (object_id int, column_id int, name nvarchar(128), is_masked bit, masking_function nvarchar(4000));
        CREATE TABLE sys.sensitivity_classifications (class int, major_id int, minor_id int, label nvarchar(128));
        CREATE TABLE sys.database_principals (principal_id int, name nvarchar(128), type char(1));
        CREATE TABLE sys.database_permissions (class tinyint, major_id int, minor_id int, grantee_principal_id int,
          permission_name nvarchar(128), state char(1));
        """;

    private static readonly Dictionary<string, int> FixedLength = new()
    { ["int"] = 4, ["bigint"] = 8, ["smallint"] = 2, ["tinyint"] = 1, ["bit"] = 1, ["float"] = 8, ["real"] = 4, ["date"] = 3 };

    private readonly SqliteConnection _db = new("Data Source=:memory:;Foreign Keys=False");
    public string Name { get; }
    public int Id { get; }
    public bool Encrypted { get; }

    public Database(string name, int id, string? seedFile, Func<string, int?> idOf)
    {
        (Name, Id) = (name, id);
        _db.Open();
        _db.CreateFunction("DB_ID", () => id);
        _db.CreateFunction("DB_ID", (string n) => idOf(n));
        // Only the argument-less DB_NAME() is registered, so DB_NAME(database_id), which SQL
        // Server accepts, fails here with SQLite's wrong-argument-count error.
        _db.CreateFunction("DB_NAME", () => name);
        var seed = seedFile is null ? "" : File.ReadAllText(seedFile);
        var schemas = SchemaOf().Matches(seed).Select(m => m.Groups[1].Value).Prepend("dbo").Append("sys")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var s in schemas) Run($"ATTACH ':memory:' AS \"{s}\"");
        Run(seed);
        Run(Catalog);
        // Only dbo and the seed's own schemas reach sys.schemas. SQL Server also lists sys, guest,
        // INFORMATION_SCHEMA and the fixed role schemas.
        schemas.Remove("sys");
        List<object?[]> facts = [];
        if (schemas.Remove("meta"))
        {
            facts = Rows("SELECT kind, schema_name, table_name, column_name, value FROM meta.Facts");
            Run("DETACH meta");
        }
        string? Fact(params object?[] key) =>
            facts.FirstOrDefault(f => f[..4].Zip(key).All(p => string.Equals(p.First as string, p.Second as string, StringComparison.OrdinalIgnoreCase)))?[4] as string;
        Encrypted = Fact("encryption_at_rest", null, null, null) == "1";

        // Tables first (object ids), then their columns, keys and counts.
        int nextId = 1000, nextIndex;
        Dictionary<string, int> types = [];
        var tables = new List<(int Id, string Schema, string Name)>();
        foreach (var (s, i) in schemas.Select((s, i) => (s, i)))
        {
            int schemaId = i == 0 ? 1 : i + 4;
            Run("INSERT INTO sys.schemas VALUES (@0, @1, 1)", schemaId, s);
            foreach (var row in Rows($"SELECT name FROM \"{s}\".sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name"))
            {
                tables.Add((++nextId, s, (string)row[0]!));
                Run("INSERT INTO sys.tables VALUES (@0, @1, @2, 'U', 0)", nextId, row[0], schemaId);
            }
        }
        var columnIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var pks = new Dictionary<int, int>();
        foreach (var (obj, s, t) in tables)
        {
            var pk = new List<(long Seq, int Column)>();
            foreach (var c in Rows("SELECT cid + 1, name, type, \"notnull\", pk FROM pragma_table_info(@0, @1)", t, s))
            {
                var (col, cname, decl) = (Convert.ToInt32(c[0]), (string)c[1]!, ((string)c[2]!).ToLowerInvariant());
                columnIds[$"{obj}.{cname}"] = col;
                var m = TypeOf().Match(decl);
                var tn = m.Groups[1].Value;
                int len = !m.Groups[2].Success ? FixedLength.GetValueOrDefault(tn, 8)
                    : m.Groups[2].Value == "max" ? -1 : int.Parse(m.Groups[2].Value) * (tn.StartsWith('n') ? 2 : 1);
                // Type ids are numbered 1, 2, ... in order of first use, and system_type_id
                // repeats them. SQL Server uses fixed ids instead, such as 56 for int and 231 for
                // nvarchar.
                if (!types.ContainsKey(tn)) types[tn] = types.Count + 1;
                if ((long)c[4]! > 0) pk.Add(((long)c[4]!, col));
                var (mask, enc, label) = (Fact("mask", s, t, cname), Fact("encrypted", s, t, cname), Fact("label", s, t, cname));
                Run("INSERT INTO sys.columns VALUES (@0, @1, @2, @3, @3, @4, @5, @6, @7, @8)", obj, col, cname, types[tn], len,
                    (long)c[3]! == 0 && (long)c[4]! == 0, mask != null, enc is null ? null : enc == "DETERMINISTIC" ? 1 : 2, enc);
                if (mask != null) Run("INSERT INTO sys.masked_columns VALUES (@0, @1, @2, 1, @3)", obj, col, cname, mask);
                if (label != null) Run("INSERT INTO sys.sensitivity_classifications VALUES (1, @0, @1, @2)", obj, col, label);
            }
            // A primary key is the clustered index (1); a table without one is a heap (0).
            int main = pk.Count > 0 ? 1 : 0;
            // Any primary key becomes clustered index 1 named PK_<table>. SQL Server also allows a
            // nonclustered primary key and gives an unnamed one a generated suffix.
            Run("INSERT INTO sys.indexes VALUES (@0, @1, @2, @1, @3, @3)", obj, main, main == 1 ? $"PK_{t}" : null, main == 1);
            foreach (var (k, i) in pk.OrderBy(p => p.Seq).Select((p, i) => (p.Column, i + 1)))
                Run("INSERT INTO sys.index_columns VALUES (@0, 1, @1, @2, @1)", obj, i, k);
            if (main == 1) pks[obj] = pk.MinBy(p => p.Seq).Column;
            nextIndex = 2;
            foreach (var ix in Rows("SELECT name, \"unique\" FROM pragma_index_list(@0, @1) WHERE origin <> 'pk'", t, s))
            {
                Run("INSERT INTO sys.indexes VALUES (@0, @1, @2, 2, 0, @3)", obj, nextIndex, ix[0], ix[1]);
                foreach (var ic in Rows("SELECT seqno + 1, cid + 1 FROM pragma_index_info(@0, @1)", ix[0], s))
                    Run("INSERT INTO sys.index_columns VALUES (@0, @1, @2, @3, @2)", obj, nextIndex, ic[0], ic[1]);
                nextIndex++;
            }
            // The row count is taken once, from the seed. Rows later added or deleted through
            // Execute leave sys.partitions unchanged, unlike SQL Server.
            Run($"INSERT INTO sys.partitions VALUES (@0, @1, 1, (SELECT COUNT(*) FROM \"{s}\".\"{t}\"))", obj, main);
        }
        // Foreign keys name their table without a schema: the parent's own schema first, then any.
        foreach (var (obj, s, t) in tables)
            foreach (var fk in Rows("SELECT id, seq + 1, \"table\", \"from\", \"to\" FROM pragma_foreign_key_list(@0, @1)", t, s).GroupBy(r => r[0]))
            {
                var target = tables.OrderBy(x => !x.Schema.Equals(s, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault(x => x.Name.Equals((string)fk.First()[2]!, StringComparison.OrdinalIgnoreCase));
                if (target.Id == 0) continue;
                Run("INSERT INTO sys.foreign_keys VALUES (@0, @1, @2, @3)", ++nextId, $"FK_{t}_{target.Name}", obj, target.Id);
                foreach (var c in fk)
                    Run("INSERT INTO sys.foreign_key_columns VALUES (@0, @1, @2, @3, @4, @5)", nextId, c[1], obj,
                        columnIds[$"{obj}.{c[3]}"], target.Id, c[4] is string to ? columnIds[$"{target.Id}.{to}"] : pks.GetValueOrDefault(target.Id));
            }
        foreach (var (tn, tid) in types) Run("INSERT INTO sys.types VALUES (@0, @0, @1)", tid, tn);

        // Principals: dbo, and everyone the seed grants UNMASK to (no table = database level, class 0).
        Run("INSERT INTO sys.database_principals VALUES (1, 'dbo', 'S')");
        foreach (var g in facts.Where(f => "unmask".Equals(f[0] as string, StringComparison.OrdinalIgnoreCase)))
        {
            var p = Rows("SELECT principal_id FROM sys.database_principals WHERE name = @0", g[4]).FirstOrDefault()?[0]
                ?? Rows("INSERT INTO sys.database_principals SELECT MAX(principal_id) + 1, @0, 'S' FROM sys.database_principals RETURNING principal_id", g[4])[0][0];
            var obj = tables.FirstOrDefault(x => x.Schema.Equals(g[1] as string, StringComparison.OrdinalIgnoreCase)
                && x.Name.Equals(g[2] as string, StringComparison.OrdinalIgnoreCase)).Id;
            Run("INSERT INTO sys.database_permissions VALUES (@0, @1, @2, @3, 'UNMASK', 'G')", obj == 0 ? 0 : 1, obj,
                g[3] is string c ? columnIds[$"{obj}.{c}"] : 0, p);
        }
    }

    // Every database's sys.databases lists the whole server.
    public void ListDatabases(IEnumerable<Database> all)
    {
        foreach (var d in all) Run("INSERT INTO sys.databases VALUES (@0, @1, 0, @2)", d.Id, d.Name, d.Encrypted);
    }

    // The least translation the connector's T-SQL needs: TOP (n) becomes LIMIT n, [names] become "names", N'' plain.
    public static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\[((?:[^\]]|\]\])*)\]", m => $"\"{m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"")}\"");
        sql = Regex.Replace(sql, @"(?<!\w)N'", "'");
        // Only a TOP at the very start of the text is rewritten. A TOP in a subquery, or in a
        // later statement of a batch, reaches SQLite as T-SQL and fails.
        var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\(?\s*(@\w+|\d+)\s*\)?(.*?)[;\s]*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        return top.Success ? $"SELECT{top.Groups[2].Value} LIMIT {top.Groups[1].Value}" : sql;
    }

    // Runs a batch or statement, reading every result set whole (one session at a time on this connection).
    public List<Result> Execute(string sql, IEnumerable<KeyValuePair<string, object?>> args)
    {
        // Every client of this database shares the one connection, so session state such as an
        // open transaction is seen by all of them, unlike SQL Server's separate sessions.
        lock (_db)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = Translate(sql);
            foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            var results = new List<Result>();
            do
            {
                if (r.FieldCount == 0) continue;
                var rows = new List<object?[]>();
                bool more = r.Read();
                var cols = Enumerable.Range(0, r.FieldCount).Select(i => new Column(r.GetName(i), KindOf(r, i))).ToArray();
                for (; more; more = r.Read())
                    rows.Add(Values(r));
                results.Add(new Result(cols, rows, rows.Count));
            } while (r.NextResult());
            return results.Count > 0 ? results : [new Result([], [], r.RecordsAffected)];
        }
    }

    // The declared type where the column has one, else SQLite's storage class of the first row.
    private static char KindOf(SqliteDataReader r, int i)
    {
        string t;
        try { t = r.GetDataTypeName(i).ToLowerInvariant(); } catch (InvalidOperationException) { t = ""; }
        return t switch
        {
            "int" or "smallint" or "tinyint" => 'i',
            "bigint" or "integer" => 'l',
            "bit" => 'b',
            "float" or "real" or "decimal" or "numeric" or "money" => 'f',
            "date" or "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" => 'd',
            "binary" or "varbinary" or "image" or "blob" => 'x',
            _ => 's',
        };
    }

    private static object?[] Values(SqliteDataReader r) =>
        Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();

    private void Run(string sql, params object?[] args) => Rows(sql, args);

    private List<object?[]> Rows(string sql, params object?[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue($"@{i}", args[i] ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        do
            while (r.Read()) rows.Add(Values(r));
        while (r.NextResult());
        return rows;
    }

    [GeneratedRegex(@"CREATE\s+TABLE\s+\[?(\w+)\]?\.", RegexOptions.IgnoreCase)]
    private static partial Regex SchemaOf();

    [GeneratedRegex(@"^(\w+)\s*(?:\(\s*(\w+))?")]
    private static partial Regex TypeOf();
}
