// Stand-in for the engine side of the connector SDK (Server): instead of the engine's named pipe it
// reads the engine's requests from standard input, one JSON object a line, answers each through the
// connector's registered services and writes one JSON answer a line to standard output.
//
// Request:  {"request": "<kind>", "connectionString": "<ODBC>", "connectionType": "<type>",
//            "database": "..", "owner": "..", "table": "..", "query": ".."}
// Kinds:    testConnection, databases, owners, tables, fields, dataTypes, relations, select
// Answer:   {"request": "<kind>", "result": ...} or {"request": "<kind>", "error": "<message>"}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using Garvovex.Connectors.SDK.Common.Source;
using GarvovexView.Qvx.QvxLibrary;

namespace Garvovex.Connectors.SDK.Common
{
    public enum QvxExecutionMode
    {
        /// <summary>Started by the engine with a pipe name.</summary>
        Engine,
        /// <summary>Started without a pipe name.</summary>
        Standalone
    }

    public class Server
    {
        private readonly ISourceConnection _connection;
        private readonly ITestConnectionService _testConnectionService;
        private readonly ISourceMetadataService _metadataService;
        private readonly ISourceDataTypeMetadataService _dataTypeService;
        private readonly IConnectorSourceDataReaderFactory _readerFactory;
        private readonly IConnectorMetadataService _connectorMetadataService;

        public Server(ISourceConnection connection, ITestConnectionService testConnectionService, ISourceMetadataService metadataService,
            ISourceDataTypeMetadataService dataTypeService, IConnectorSourceDataReaderFactory readerFactory, IConnectorMetadataService connectorMetadataService)
        {
            _connection = connection;
            _testConnectionService = testConnectionService;
            _metadataService = metadataService;
            _dataTypeService = dataTypeService;
            _readerFactory = readerFactory;
            _connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// args[0] is the product version, args[1] the pipe name; later arguments of the form
        /// name=value become the additional parameters.
        /// </summary>
        public static QvxExecutionMode GetExecutionInfo(string[] args, out Dictionary<string, string> parameters)
        {
            parameters = new Dictionary<string, string>();
            foreach (var arg in args.Skip(2))
            {
                var separator = arg.IndexOf('=');
                if (separator > 0)
                    parameters[arg.Substring(0, separator)] = arg.Substring(separator + 1);
            }
            return args.Length >= 2 ? QvxExecutionMode.Engine : QvxExecutionMode.Standalone;
        }

        /// <summary>Answers every request line; the exit code is 0 when all were answered without error, else 1.</summary>
        public int Run(QvxExecutionMode mode, Dictionary<string, string> parameters, string pipeName, string productVersion)
        {
            var metadata = _connectorMetadataService.Metadata;
            LoggingService.GetLog().InfoFormat("Server {0} started for pipe {1}, version {2}; connector metadata {3} with {4} properties",
                mode, pipeName, productVersion, metadata.Name, metadata.Properties.Count);

            var exitCode = 0;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var answer = new Dictionary<string, object>();
                try
                {
                    var request = JsonSerializer.Deserialize<Dictionary<string, string>>(line);
                    request.TryGetValue("request", out var kind);
                    answer["request"] = kind;
                    answer["result"] = Answer(kind, request);
                }
                catch (Exception exception)
                {
                    LoggingService.GetLog().Error("Request failed: " + line, exception);
                    answer["error"] = exception.Message;
                    exitCode = 1;
                }
                Console.Out.WriteLine(JsonSerializer.Serialize(answer));
                Console.Out.Flush();
            }
            return exitCode;
        }

        private object Answer(string kind, Dictionary<string, string> request)
        {
            string Get(string name) => request.TryGetValue(name, out var value) ? value : null;

            _connection.ConnectionString = Get("connectionString");
            _connection.ConnectionType = Get("connectionType");
            switch (kind)
            {
                case "testConnection":
                    _testConnectionService.TestConnection(_connection);
                    return true;
                case "databases":
                    return _metadataService.GetDatabases(_connection);
                case "owners":
                    return _metadataService.GetOwners(_connection, Get("database"));
                case "tables":
                    return _metadataService.GetTables(_connection, Get("database"), Get("owner"));
                case "fields":
                    return _metadataService.GetFields(_connection, Get("database"), Get("owner"), Get("table"));
                case "relations":
                    return _metadataService.GetRelations(_connection, Get("database"), Get("owner"), Get("table"));
                case "dataTypes":
                    return _dataTypeService.GetDataTypes(_connection).Select(t => new { code = t.Key, name = t.Value }).ToList();
                case "select":
                    using (var reader = _readerFactory.Create(_connection, Get("query"), new EngineCallContext { RequestId = Guid.NewGuid().ToString("N") }))
                    {
                        var rows = new List<object[]>();
                        while (reader.Read())
                            rows.Add(reader.GetValues());
                        return new { fields = reader.FieldNames, rows };
                    }
                default:
                    throw new InvalidDataException("Unknown request: " + kind);
            }
        }
    }
}
