using System.Data;
using Microsoft.Data.SqlClient;

namespace MelriFen.App.Services;

/// <summary>
/// Lists the databases on a SQL Server instance. One short query against
/// sys.databases using the credentials the user entered, nothing else.
/// </summary>
public static class SqlServerBrowser
{
    public static async Task<List<string>> ListDatabasesAsync(string connectionString)
    {
        var names = new List<string>();
        await using var conn = new SqlConnection(connectionString);
        // Connection errors propagate to the caller.
        await conn.OpenAsync();
        // database_id > 4 skips the system databases master, tempdb, model and msdb, and state = 0
        // keeps only ONLINE databases.
        await using var cmd = new SqlCommand(
            @"SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name;", conn);
        await using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) names.Add(rdr.GetString(0));
        return names;
    }
}
