using System;
using log4net;

namespace Garvovex.Connectors.Odbc.Logging
{
    /// <summary>The connector's own log (the "ODBC" logger of the connector's log4net repository).</summary>
    public static class ODBCLogger
    {
        private static ILog _log;

        public static void Configure(ILog log, string pipeName, bool traceEnabled, bool debugEnabled)
        {
            _log = log;
        }

        public static void Info(string message)
        {
            _log?.Info(message);
        }

        public static void Fatal(string message, Exception exception)
        {
            _log?.Fatal(message, exception);
        }
    }
}
