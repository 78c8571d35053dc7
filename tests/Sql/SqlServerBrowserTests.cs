using MelriFen.App.Services;

namespace MelriFen.Tests.Sql;

[Collection("SqlServerStandIn")]
public sealed class SqlServerBrowserTests(SqlServerStandInFixture server)
{
    /// <summary>
    /// The list is read through master.
    /// </summary>
    [Fact]
    public async Task LoadDatabasesListsTheSeedDatabasesAndNoSystemOnes() =>
        Assert.Equal(["SalesDemo"], await SqlServerBrowser.ListDatabasesAsync(server.ConnectionString("master")));
}
