/*
 * End-to-end tests that launch the built connector under dotnet with version 1.0.0, pipe name
 * testpipe and optional parameters. Run sends one JSON request per line, then reads back one JSON
 * answer per line, the exit code and the standard-error log. Database requests use the ODBC
 * connection string in TEST_ODBC_PG to reach a local PostgreSQL, inside a schema that each test
 * creates and drops. Other tests cover a failed connection, refused connection types, the
 * empty-configuration switch and a certificate copy driven by an environment variable.
 */
using System.Data.Odbc;
using System.Diagnostics;
using System.Text.Json;

namespace QvOdbcConnector.Tests;

/// <summary>Runs the connector as the engine starts it: version, pipe name, parameters; requests on standard input.</summary>
public class QvOdbcConnectorTests
{
    private static readonly string Pg = Environment.GetEnvironmentVariable("TEST_ODBC_PG");

    private static (int ExitCode, List<JsonElement> Answers, string Log) Run(IEnumerable<object> requests, string[] parameters = null, Dictionary<string, string> environment = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { typeof(Program).Assembly.Location, "1.0.0", "testpipe" }.Concat(parameters ?? []))
            start.ArgumentList.Add(arg);
        // Points the child's XDG data directory at TEST_WORK.
        start.Environment["XDG_DATA_HOME"] = Environment.GetEnvironmentVariable("TEST_WORK");
        foreach (var variable in environment ?? [])
            start.Environment[variable.Key] = variable.Value;
        using var process = Process.Start(start)!;
        // Reading standard error starts before any input is written, so a full error pipe cannot
        // stall the child while standard output is being read.
        var log = process.StandardError.ReadToEndAsync();
        foreach (var request in requests)
            process.StandardInput.WriteLine(JsonSerializer.Serialize(request));
        // Closing standard input marks the end of the requests; ReadToEnd then returns once the
        // child closes its output.
        process.StandardInput.Close();
        // Answers come back in request order, one per line; blank lines are skipped.
        var answers = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement).ToList();
        process.WaitForExit();
        return (process.ExitCode, answers, log.Result);
    }

    private static List<string> Strings(JsonElement answer) =>
        answer.GetProperty("result").EnumerateArray().Select(e => e.GetString()).ToList();

    [Fact]
    public void AnswersEachRequestKindFromTheLocalDatabase()
    {
        // A random suffix of 10 hex characters keeps repeated or parallel runs from sharing a
        // schema.
        var schema = "qvodbc_" + Guid.NewGuid().ToString("N")[..10];
        Sql($"create schema {schema}",
            $"create table {schema}.parent (id int primary key, name varchar(20))",
            $"create table {schema}.child (id int primary key, parent_id int references {schema}.parent(id))",
            $"insert into {schema}.parent values (1, 'one'), (2, null)");
        try
        {
            // extra is round-tripped through JSON into a string dictionary, so its property values
            // must be strings. request, connectionString and connectionType are set afterwards and
            // overwrite any keys of the same name.
            object Request(string kind, object extra = null) => new Dictionary<string, string>(
                (extra == null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Serialize(extra))))
                { ["request"] = kind, ["connectionString"] = Pg, ["connectionType"] = "postgres" };
            // All eight requests go to one process, and answers[i] is the answer to the i-th
            // request.
            var (exitCode, answers, _) = Run([
                Request("testConnection"),
                Request("databases"),
                Request("owners", new { database = "postgres" }),
                Request("tables", new { database = "postgres", owner = schema }),
                Request("fields", new { database = "postgres", owner = schema, table = "parent" }),
                Request("dataTypes"),
                Request("relations", new { database = "postgres", owner = schema, table = "parent" }),
                Request("select", new { query = $"select id, name from {schema}.parent order by id" })]);

            Assert.Equal(0, exitCode);
            Assert.True(answers[0].GetProperty("result").GetBoolean());
            Assert.Contains("postgres", Strings(answers[1]));
            Assert.Contains(schema, Strings(answers[2]));
            // The names are ordered before comparing, so the order in which tables come back is
            // not checked.
            Assert.Equal(["child", "parent"], Strings(answers[3]).Order());
            Assert.Equal("id:int4,name:varchar", string.Join(",", answers[4].GetProperty("result").EnumerateArray()
                .Select(f => f.GetProperty("Name").GetString() + ":" + f.GetProperty("Type").GetString())));
            // Data types carry their code as a string, for example int4 with code "4".
            Assert.Contains(answers[5].GetProperty("result").EnumerateArray(), t => t.GetProperty("name").GetString() == "int4" && t.GetProperty("code").GetString() == "4");
            // Only child.parent_id references parent, so exactly one relation comes back.
            var relation = Assert.Single(answers[6].GetProperty("result").EnumerateArray());
            Assert.Equal("child.parent_id", relation.GetProperty("FkTableName").GetString() + "." + relation.GetProperty("FkColumnName").GetString());
            var select = answers[7].GetProperty("result");
            Assert.Equal("[\"id\",\"name\"]", select.GetProperty("fields").GetRawText());
            // Rows come back as JSON arrays in field order, and the NULL name stays null.
            Assert.Equal("[[1,\"one\"],[2,null]]", select.GetProperty("rows").GetRawText());
        }
        finally
        {
            // cascade drops both tables along with the schema, and it runs even when an assertion
            // failed.
            Sql($"drop schema {schema} cascade");
        }
    }

    [Fact]
    public void FailingConnectionAnswersAnErrorAndExitsWithOne()
    {
        // No connectionType is given; the driver's own message comes back in error, and the exit
        // code is 1.
        var (exitCode, answers, _) = Run([new { request = "testConnection", connectionString = "Driver={No Such Driver};" }]);
        Assert.Equal(1, exitCode);
        Assert.Contains("No Such Driver", answers.Single().GetProperty("error").GetString());
    }

    [Fact]
    public void DriverUnlockRefusesTestConnectionAndSelectForSimbaAndProgressTypes()
    {
        // Two types with two requests each give four answers. The connection string is the one
        // that works for postgres, so each error comes from the connection type and not from the
        // database.
        var (exitCode, answers, _) = Run(new[] { "databricks", "db2" }.SelectMany(type => new object[] {
            new { request = "testConnection", connectionString = Pg, connectionType = type },
            new { request = "select", connectionString = Pg, connectionType = type, query = "select 1" } }));
        Assert.Equal(1, exitCode);
        Assert.Equal(4, answers.Count);
        Assert.All(answers, answer => Assert.True(answer.TryGetProperty("error", out _)));
    }

    [Theory]
    [InlineData(null, 3)]
    [InlineData("emptyconfiguration=true", 0)]
    [InlineData("emptyconfiguration=false", 3)]
    public void EmptyConfigurationSwitchSelectsTheEmptyMetadata(string parameter, int properties)
    {
        // No requests are sent, so only the startup log is checked: 3 properties without the
        // parameter or with false, and 0 with true.
        var (exitCode, _, log) = Run([], parameter == null ? null : [parameter]);
        Assert.Equal(0, exitCode);
        Assert.Contains($"connector metadata ODBC with {properties} properties", log);
    }

    [Fact]
    public void RedshiftCertificateIsCopiedWhenItsVariableIsSet()
    {
        const string folder = "/opt/garvovex/redshift/lib";
        // Records the highest directory in the chain that does not exist yet, so cleanup deletes
        // only what the test created; the value is null when all of them exist.
        var created = new[] { "/opt/garvovex", "/opt/garvovex/redshift", folder }.FirstOrDefault(d => !Directory.Exists(d));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "root.1"), "certificate");
        try
        {
            // The value false must not copy anything; TRUE, in upper case, must copy root.1 to
            // root.crt.
            Run([], environment: new() { ["CONNFF_REDSHIFT_SSLCERT"] = "false" });
            Assert.False(File.Exists(Path.Combine(folder, "root.crt")));
            Run([], environment: new() { ["CONNFF_REDSHIFT_SSLCERT"] = "TRUE" });
            Assert.Equal("certificate", File.ReadAllText(Path.Combine(folder, "root.crt")));
        }
        finally
        {
            File.Delete(Path.Combine(folder, "root.1"));
            File.Delete(Path.Combine(folder, "root.crt"));
            if (created != null)
                Directory.Delete(created, true);
        }
    }

    /// <summary>
    /// Runs each statement in turn on one open connection; used for setting up and dropping the
    /// schema outside the connector.
    /// </summary>
    private static void Sql(params string[] statements)
    {
        using var connection = new OdbcConnection(Pg);
        connection.Open();
        foreach (var sql in statements)
            new OdbcCommand(sql, connection).ExecuteNonQuery();
    }
}
