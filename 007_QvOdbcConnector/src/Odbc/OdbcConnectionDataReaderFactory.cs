/*
 * Opens the source connection, builds a NativeOdbcReader configured from the connector metadata
 * properties, runs the query, and returns a reader object that owns both the native reader and the
 * connection. If the query fails, the reader is released and the connection disposed before the
 * exception is rethrown. After a successful query the caller must dispose the returned reader,
 * which releases the native reader and then disposes the connection.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Source;
using GarvovexView.Qvx.QvxLibrary;
using OdbcWrapper;

namespace Garvovex.Connectors.Odbc
{
    /// <summary>
    /// Runs a SELECT through the native bulk reader, with the reader settings of the connector
    /// metadata (FetchSize, ColumnMode, MaxStringLength, MaxFieldBufferSize, MaxTotalBufferSize, Timeout).
    /// </summary>
    public class OdbcConnectionDataReaderFactory : IConnectorSourceDataReaderFactory
    {
        private readonly IConnectorMetadataService _metadataService;

        public OdbcConnectionDataReaderFactory(IConnectorMetadataService metadataService)
        {
            _metadataService = metadataService;
        }

        public IConnectorSourceDataReader Create(ISourceConnection connection, string query, EngineCallContext context)
        {
            var properties = _metadataService.Metadata.Properties;
            // A missing property gives 0; for example, with no FetchSize entry FetchSize becomes
            // 0. A present value that is not numeric makes int.Parse throw.
            int Setting(string name) => properties.TryGetValue(name, out var value) ? int.Parse(value) : 0;

            // The cast expects the source connection's Open to return an OdbcConnection, as
            // OdbcConnectorSourceConnection.Open does.
            var odbcConnection = (OdbcConnection)connection.Open();
            var reader = new NativeOdbcReader(odbcConnection, context)
            {
                Config = new BulkReaderConfig
                {
                    FetchSize = Setting("FetchSize"),
                    ColumnMode = !properties.TryGetValue("ColumnMode", out var columnMode) || bool.Parse(columnMode),
                    MaxStringLength = Setting("MaxStringLength"),
                    MaxFieldBufferSize = Setting("MaxFieldBufferSize"),
                    MaxTotalBufferSize = Setting("MaxTotalBufferSize"),
                    Timeout = Setting("Timeout")
                }
            };
            try
            {
                reader.ExecuteQuery(query);
            }
            catch
            {
                // Releases the reader before disposing the connection, the same order that Dispose
                // uses below.
                reader.Release();
                odbcConnection.Dispose();
                throw;
            }
            return new OdbcConnectionDataReader(odbcConnection, reader);
        }

        private class OdbcConnectionDataReader : IConnectorSourceDataReader
        {
            private readonly OdbcConnection _connection;
            private readonly NativeOdbcReader _reader;

            public OdbcConnectionDataReader(OdbcConnection connection, NativeOdbcReader reader)
            {
                _connection = connection;
                _reader = reader;
            }

            /// <summary>
            /// Builds a new list of column names from ColumnInfos on every access.
            /// </summary>
            public IList<string> FieldNames => _reader.ColumnInfos.Select(c => c.Name).ToList();

            public bool Read() => _reader.Read();

            public object[] GetValues() => _reader.GetDataRow();

            public void Dispose()
            {
                _reader.Release();
                _connection.Dispose();
            }
        }
    }
}
