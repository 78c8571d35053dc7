using MelriFen.Stubs.SqlServer;
using Microsoft.Data.SqlClient;

namespace MelriFen.Tests.Sql;

// Starts the SQL Server stand-in in-process on 127.0.0.1 and an ephemeral port, seeded from the test output's seeds/.
public sealed class SqlServerStandInFixture : IDisposable
{
    private const string Login = "melrifen", Password = "StandIn-2026";
    private readonly StandInServer _server = new(Path.Combine(AppContext.BaseDirectory, "seeds"), Login, Password);

    public string ConnectionString(string database) => new SqlConnectionStringBuilder
    {
        DataSource = $"127.0.0.1,{_server.Port}",
        InitialCatalog = database,
        UserID = Login,
        Password = Password,
        TrustServerCertificate = true,
        // Tests don't wait out SqlClient's retry of a transient login error (4060 among them).
        ConnectRetryCount = 0,
    }.ConnectionString;

    public void Dispose() => _server.Dispose();
}

[CollectionDefinition("SqlServerStandIn")]
public sealed class SqlServerStandInCollection : ICollectionFixture<SqlServerStandInFixture>;
