/*
 * Tests the ODBC wrapper against live PostgreSQL and MariaDB servers, reached through the
 * connection strings in TEST_ODBC_PG and TEST_ODBC_MARIADB. OdbcDatabases is a class fixture: it
 * builds one uniquely named schema and one database, each with a parent table and a child table
 * referencing it, plus a view on PostgreSQL, and drops both after the class's tests finish. The
 * metadata tests read these objects back through the wrapper. The reader tests query the seeded
 * rows with NativeOdbcReader over a connection each test opens itself.
 */
using System.Data.Odbc;
using Garvovex.Connectors.SDK.Common.Exceptions;
using OdbcWrapper;
using Wrapper = OdbcWrapper.OdbcWrapper;

namespace OdbcWrapper.Tests;

/// <summary>Creates a schema (PostgreSQL) and a database (MariaDB) of its own with two related tables and a view.</summary>
public sealed class OdbcDatabases : IDisposable
{
    public readonly string Pg = Environment.GetEnvironmentVariable("TEST_ODBC_PG");
    public readonly string Maria = Environment.GetEnvironmentVariable("TEST_ODBC_MARIADB");
    /// <summary>
    /// The first 10 lowercase hex characters of a GUID keep runs from colliding, and they are valid
    /// unquoted in the SQL below.
    /// </summary>
    public readonly string Name = "odbcw_" + Guid.NewGuid().ToString("N")[..10];

    public OdbcDatabases()
    {
        // Row 2 is null in every column but the key, for the null checks. Row 1 has a timestamp
        // with milliseconds.
        Run(Pg, $"create schema {Name}",
            $"create table {Name}.parent (id int primary key, name varchar(20), amount numeric(10,2), created timestamp, born date)",
            $"create table {Name}.child (id int primary key, parent_id int references {Name}.parent(id))",
            $"create view {Name}.parent_names as select name from {Name}.parent",
            $"insert into {Name}.parent values (1, 'one', 1.5, '2024-01-02 03:04:05.678', '2024-01-02'), (2, null, null, null, null), (3, 'three', 3, '2024-03-03 00:00:00', '2024-03-03')");
        // The tables are created as InnoDB so that MariaDB keeps the foreign key the relation
        // tests look for.
        Run(Maria, $"create database {Name}",
            $"create table {Name}.parent (id int primary key, data longblob) engine=InnoDB",
            $"create table {Name}.child (id int primary key, parent_id int, foreign key (parent_id) references {Name}.parent(id)) engine=InnoDB",
            $"insert into {Name}.parent values (1, 'ab')");
    }

    /// <summary>
    /// Runs the statements in order on a single connection, which is closed afterwards. An
    /// exception stops the remaining statements.
    /// </summary>
    public static void Run(string connectionString, params string[] statements)
    {
        using var connection = new OdbcConnection(connectionString);
        connection.Open();
        foreach (var sql in statements)
            new OdbcCommand(sql, connection).ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Cascade removes the tables and the view along with the schema.
        Run(Pg, $"drop schema {Name} cascade");
        Run(Maria, $"drop database {Name}");
    }
}

public class OdbcWrapperTests : IClassFixture<OdbcDatabases>
{
    private readonly OdbcDatabases _db;
    /// <summary>
    /// Create picks the implementation for the current process, and the first test expects the
    /// 64-bit one.
    /// </summary>
    private readonly IOdbcWrapper _wrapper = Wrapper.Create();

    public OdbcWrapperTests(OdbcDatabases db) => _db = db;

    [Fact]
    public void CreatePicksThe64BitWrapper()
    {
        Assert.Equal("OdbcWrapper64", _wrapper.GetType().Name);
    }

    [Fact]
    public void PostgresMetadata()
    {
        Assert.Contains("postgres", _wrapper.GetDatabaseNames(_db.Pg, "postgres", "postgres"));
        // The fixture's schema shows up among the PostgreSQL owners.
        Assert.Contains(_db.Name, _wrapper.GetDatabaseOwners(_db.Pg, "postgres", "postgres"));
        Assert.Equal(new[] { "child", "parent", "parent_names" },
            _wrapper.GetTablesAndViews(_db.Pg, "postgres", "postgres", _db.Name, "postgres").OrderBy(x => x));

        var columns = _wrapper.GetColumns(_db.Pg, "postgres", "postgres", _db.Name, "parent", "postgres");
        Assert.Equal(new[] { "id", "name", "amount", "created", "born" }, columns.Select(c => c.Name));
        // Types come back under the server's own names, such as int4 rather than integer.
        Assert.Equal(new[] { "int4", "varchar", "numeric", "timestamp", "date" }, columns.Select(c => c.Type));
        Assert.All(columns, c => Assert.Equal("parent", c.Table));

        // Data types come as pairs of a code string and a type name.
        Assert.Contains(new KeyValuePair<string, string>("4", "int4"), _wrapper.GetDataTypes(_db.Pg, "postgres"));

        var relations = _wrapper.GetTableRelations(_db.Pg, "postgres", _db.Name, "parent", "postgres");
        var relation = Assert.Single(relations);
        // The relation is formatted as key column (table) -> foreign key column (table). It is
        // found from parent here and again from child below.
        Assert.Equal("id (parent) -> parent_id (child)", relation.ToString());
        Assert.Equal(_db.Name, relation.FkOwnerName);
        Assert.Single(_wrapper.GetTableRelations(_db.Pg, "postgres", _db.Name, "child", "postgres"));
    }

    [Fact]
    public void MariaDbMetadataHasCatalogsWithoutOwners()
    {
        Assert.Contains(_db.Name, _wrapper.GetDatabaseNames(_db.Maria, "mysql", "mysql"));
        // MariaDB has no schema owners, so the owner list is empty and FkOwnerName is null.
        Assert.Empty(_wrapper.GetDatabaseOwners(_db.Maria, "mysql", "mysql"));
        Assert.Equal(new[] { "child", "parent" }, _wrapper.GetTablesAndViews(_db.Maria, "mysql", _db.Name, null, "mysql").OrderBy(x => x));
        var relation = Assert.Single(_wrapper.GetTableRelations(_db.Maria, _db.Name, null, "parent", "mysql"));
        Assert.Equal("id (parent) -> parent_id (child)", relation.ToString());
        Assert.Null(relation.FkOwnerName);
        Assert.Single(_wrapper.GetTableRelations(_db.Maria, _db.Name, null, "child", "mysql"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NativeReaderReadsTypedValuesAndNulls(bool columnMode)
    {
        using var connection = new OdbcConnection(_db.Pg);
        connection.Open();
        // A fetch size of 2 against three rows forces a second fetch, so row 3 checks the move to
        // the next block. The theory runs both column modes.
        var reader = new NativeOdbcReader(connection, null) { Config = new BulkReaderConfig { FetchSize = 2, ColumnMode = columnMode } };
        reader.ExecuteQuery($"select id, name, amount, created, born from {_db.Name}.parent order by id");
        var rows = new List<object[]>();
        while (reader.Read())
            rows.Add(reader.GetDataRow());
        reader.Release();

        Assert.Equal(new[] { "id", "name", "amount", "created", "born" }, reader.ColumnInfos.Select(c => c.Name));
        Assert.Equal(3, rows.Count);
        Assert.Equal(3L, reader.TotalRowsFetched);
        // numeric comes back as the double 1.5, timestamp keeps 678 ms, and date becomes a
        // DateTime at midnight.
        Assert.Equal(new object[] { 1, "one", 1.5, new DateTime(2024, 1, 2, 3, 4, 5, 678), new DateTime(2024, 1, 2) }, rows[0]);
        // SQL NULL comes back as null in every typed column.
        Assert.Equal(new object[] { 2, null, null, null, null }, rows[1]);
        Assert.Equal("three", rows[2][1]);
    }

    [Fact]
    public void NativeReaderTakesDriverWarningsAndLongBlobsOnMariaDb()
    {
        using var connection = new OdbcConnection(_db.Maria);
        connection.Open();
        // MariaDB answers the query timeout with SQL_SUCCESS_WITH_INFO, and reports a longblob's size as 2^32 - 1.
        var reader = new NativeOdbcReader(connection, null) { Config = new BulkReaderConfig { FetchSize = 2, Timeout = 5 } };
        reader.ExecuteQuery($"select id, data from {_db.Name}.parent");
        Assert.True(reader.Read());
        // The longblob holding 'ab' is returned as the string "ab".
        Assert.Equal(new object[] { 1, "ab" }, reader.GetDataRow());
        Assert.False(reader.Read());
        reader.Release();
    }

    [Fact]
    public void UnlockIsRefusedForSimbaAndProgressAndSkippedForPlainDrivers()
    {
        // The first two driver types fail when the unlock is refused, the second with
        // InvalidOperationException. The third needs no unlock and still lists databases.
        Assert.ThrowsAny<Exception>(() => _wrapper.GetDatabaseNames(_db.Pg, "drill", "drill"));
        Assert.ThrowsAny<InvalidOperationException>(() => _wrapper.GetDatabaseNames(_db.Pg, "db2", "db2"));
        Assert.Contains("postgres", _wrapper.GetDatabaseNames(_db.Pg, "impala", "impala"));
    }

    [Fact]
    public void BadConnectionStringReportsDataSourceError()
    {
        var error = Assert.Throws<DataSourceException>(() => _wrapper.GetDatabaseNames("Driver={No Such Driver};", "postgres", "postgres"));
        Assert.StartsWith("ODBC Wrapper: Unable to connect to ODBC data source: ", error.Message);
        // The message must carry the driver's own error text after the fixed prefix, not the
        // prefix alone.
        Assert.True(error.Message.Length > "ODBC Wrapper: Unable to connect to ODBC data source: ".Length);
    }
}
