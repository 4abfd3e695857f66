/*
 * Integration tests for the ODBC user directory connector, run against two live databases whose
 * ODBC connection strings come from environment variables. Each database is seeded lazily, the
 * first time a test asks for it: the example SQL script is split into statements and run, then a
 * one-column table is added. Each test builds a connector by setting four configuration entries by
 * name, calls Setup before SyncUsers, and checks the messages and operational state on failure
 * paths.
 */
using System.Data.Odbc;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.ODBC.Tests;

/// <summary>
/// Runs the ODBC connector through unixODBC against the PostgreSQL and MariaDB that scripts/test.sh
/// starts, on 008's example tables.
/// </summary>
public class OdbcConnectorTests
{
    /// <summary>
    /// Lazy runs the seeding once per test process, so both theories and the failure test share one
    /// loaded PostgreSQL database.
    /// </summary>
    private static readonly Lazy<string> PostgreSql = new(() => Load(Environment.GetEnvironmentVariable("TEST_ODBC_PG")!));

    private static readonly Lazy<string> MariaDb = new(() =>
    {
        var server = Environment.GetEnvironmentVariable("TEST_ODBC_MARIADB")!;
        // The database must exist before Load can connect to it; the variable's value is joined
        // directly to "Database=udc_tests;", so it has to end with a semicolon.
        Execute(server, "CREATE DATABASE IF NOT EXISTS udc_tests");
        return Load(server + "Database=udc_tests;");
    });

    private static string Load(string connectionString)
    {
        var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example-tables.sql"));
        // Lines starting with "--" are dropped before splitting on ';', so "CREATE TABLE a (x
        // INT);\n" yields "CREATE TABLE a (x INT)" plus a blank tail that the whitespace check
        // skips.
        foreach (var statement in string.Join("\n", sql.Split('\n').Where(l => !l.StartsWith("--"))).Split(';'))
            if (!string.IsNullOrWhiteSpace(statement)) Execute(connectionString, statement);
        // Dropping first lets a rerun recreate the table; it has no name column, which the
        // missing-column case relies on.
        Execute(connectionString, "DROP TABLE IF EXISTS udc_nonames");
        Execute(connectionString, "CREATE TABLE udc_nonames (userid VARCHAR(64))");
        return connectionString;
    }

    private static void Execute(string connectionString, string sql)
    {
        // Each statement opens its own connection and runs outside any transaction.
        using var connection = new OdbcConnection(connectionString);
        connection.Open();
        using var command = new OdbcCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static ODBC Connector(string connectionString, string usersTable = "udc_users", string attributesTable = "udc_attributes")
    {
        UdcLocalizedResource.ResourceManager = QRS.ResourceManager;
        var connector = new ODBC();
        var settings = connector.GetConfiguration().ToDictionary(s => s.IdName);
        settings["User directory name"].Value = "tests";
        settings["Connection string part 1"].Value = connectionString;
        settings["Users table"].Value = usersTable;
        settings["Attributes table"].Value = attributesTable;
        return connector;
    }

    /// <summary>
    /// Any name other than "PostgreSQL" selects MariaDB.
    /// </summary>
    private static string Server(string name) => name == "PostgreSQL" ? PostgreSql.Value : MariaDb.Value;

    [Theory]
    [InlineData("PostgreSQL")]
    [InlineData("MariaDB")]
    public void SetupThenSyncAllAndFilteredUsers(string server)
    {
        var connector = Connector(Server(server));
        var log = new List<string>();
        // Log entries are the type and message joined by a space, so the check below matches a
        // Debug entry.
        Assert.True(connector.Setup((type, message) => log.Add(type + " " + message)));
        Assert.True(connector.IsOperational);
        Assert.Contains("Debug Tables verified.", log);

        var all = connector.SyncUsers().ToDictionary(u => u.Account);
        Assert.Equal(["alice", "bob", "carol"], all.Keys.Order());
        Assert.Equal("Alice Adams", all["alice"].FullName);
        Assert.Equal(["Email:alice@example.org", "Group:Managers", "Group:Sales"],
            all["alice"].Attributes.Select(a => a.Type + ":" + a.Id).Order());
        Assert.Equal(AttributeType.Group, all["bob"].Attributes.First(a => a.Type == "Group").TypeAsEnum);
        // An attribute row with an empty value is still returned, with Id set to "".
        Assert.Contains(all["bob"].Attributes, a => a.Type == "Title" && a.Id == "");
        // A user with no attribute rows is still synced, with an empty list.
        Assert.Empty(all["carol"].Attributes);

        // Names with no matching user, such as "nobody", are left out without an error.
        var filtered = connector.SyncUsers("bob", "carol", "nobody");
        Assert.Equal(["bob", "carol"], filtered.Select(u => u.Account).Order());
    }

    [Fact]
    public void SetupReportsMissingTablesColumnsAndConnections()
    {
        var missingTable = Assert.Throws<UdcException>(() => Connector(PostgreSql.Value, "udc_absent").Setup(null));
        Assert.Equal("The tables udc_absent and udc_attributes were not found.", missingTable.Message);

        var missingColumn = Assert.Throws<UdcException>(() => Connector(PostgreSql.Value, "udc_nonames").Setup(null));
        Assert.StartsWith("Could not read the field name of the table udc_nonames: ", missingColumn.Message);
        Assert.IsType<OdbcException>(missingColumn.InnerException);

        // A whitespace-only table name counts as not given.
        var noTables = Assert.Throws<UdcException>(() => Connector(PostgreSql.Value, " ").Setup(null));
        Assert.Equal("The users table and attributes table names must be given.", noTables.Message);

        // Port 1 makes the connection fail, so Setup throws and the connector must stay
        // non-operational.
        var unreachable = Connector("Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=1;Uid=postgres;");
        var noConnection = Assert.Throws<UdcException>(() => unreachable.Setup(null));
        Assert.Equal("Could not connect to the database.", noConnection.Message);
        Assert.False(unreachable.IsOperational);
        var notOperational = Assert.Throws<UdcException>(() => unreachable.SyncUsers());
        Assert.Equal("The connector is not operational: run Setup first.", notOperational.Message);
    }
}
