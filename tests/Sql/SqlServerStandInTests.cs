using System.Globalization;
using MelriFen.App.Services;
using Microsoft.Data.SqlClient;

namespace MelriFen.Tests.Sql;

[Collection("SqlServerStandIn")]
public sealed class SqlServerStandInTests(SqlServerStandInFixture server)
{
    [Fact]
    public async Task LoadDatabasesListsTheSeedDatabasesAndNoSystemOnes() =>
        Assert.Equal(["SalesDemo"], await SqlServerBrowser.ListDatabasesAsync(server.ConnectionString("master")));

    // The connector's T-SQL (SQL_CONTRACT Q1-Q9) on SalesDemo: row count, and lines ("a|b|c\n") its facts give.
    [Theory]
    [InlineData("SELECT d.name, d.is_encrypted FROM sys.databases d WHERE d.database_id = DB_ID();", 1, "SalesDemo|False\n")]
    [InlineData("SELECT t.object_id, s.name AS schema_name, t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name;",
        3, "|dbo|Customers\n", "|sales|ImportLog\n", "|sales|Orders\n")]
    [InlineData("SELECT c.object_id, c.column_id, c.name, ty.name AS type_name, c.is_nullable, c.max_length, c.is_masked, mc.masking_function, c.encryption_type_desc FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id JOIN sys.types ty ON ty.user_type_id = c.user_type_id LEFT JOIN sys.masked_columns mc ON mc.object_id = c.object_id AND mc.column_id = c.column_id ORDER BY c.object_id, c.column_id;",
        11, "|1|CustomerId|int|False|4|False||\n", "|3|Email|nvarchar|True|400|True|email()|\n",
        "|5|NationalId|varbinary|True|256|False||DETERMINISTIC\n", "|3|OrderDate|datetime2|True|8|False||\n")]
    [InlineData("SELECT ic.object_id, ic.column_id FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id WHERE i.is_primary_key = 1;", 2, "|1\n")]
    [InlineData("SELECT fk.object_id, fkc.parent_object_id, fkc.parent_column_id FROM sys.foreign_keys fk JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id;", 1, "|2\n")]
    [InlineData("SELECT p.object_id, SUM(p.rows) AS row_count FROM sys.partitions p WHERE p.index_id IN (0, 1) GROUP BY p.object_id;", 3, "|5\n", "|4\n", "|6\n")]
    [InlineData("SELECT sc.major_id, sc.minor_id, sc.label FROM sys.sensitivity_classifications sc;", 1, "|4|Confidential - GDPR\n")]
    [InlineData("SELECT pr.name, p.class, p.major_id, p.minor_id FROM sys.database_permissions p JOIN sys.database_principals pr ON pr.principal_id = p.grantee_principal_id WHERE p.permission_name = @permission AND p.state IN ('G', 'W');",
        2, "auditor|0|0|0\n", "support_agent|1|")]
    [InlineData("SELECT TOP (@n) [OrderDate], [ContactEmail] FROM [sales].[Orders];", 2, "2019-02-11T09:30:00|ann@example.com\n")]
    public async Task ConnectorQueriesGiveTheSeedsFacts(string sql, int rows, params string[] lines)
    {
        await using var conn = new SqlConnection(server.ConnectionString("SalesDemo"));
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(sql, conn);
        if (sql.Contains("@permission")) cmd.Parameters.AddWithValue("@permission", "UNMASK");
        if (sql.Contains("@n")) cmd.Parameters.AddWithValue("@n", 2);
        await using var reader = await cmd.ExecuteReaderAsync();
        var text = "";
        int count = 0;
        for (; await reader.ReadAsync(); count++)
            text += string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) switch
            {
                DateTime d => d.ToString("s"),
                var v => Convert.ToString(v, CultureInfo.InvariantCulture),
            })) + "\n";
        Assert.Equal(rows, count);
        Assert.All(lines, line => Assert.Contains(line, text));
    }

    [Fact]
    public async Task DatabaseThatIsNotThereFailsTheLogin()
    {
        await using var conn = new SqlConnection(server.ConnectionString("NoSuchDb"));
        Assert.Equal(4060, (await Assert.ThrowsAsync<SqlException>(() => conn.OpenAsync())).Number);
    }
}
