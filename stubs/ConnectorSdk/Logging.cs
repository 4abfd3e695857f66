// Stand-in for the connector SDK's logging (LoggingService, SdkLogger) and the engine library's
// call context: called members only, writing through log4net.
using System;
using log4net;

namespace GarvovexView.Qvx.QvxLibrary
{
    /// <summary>The engine request a log line belongs to.</summary>
    public class EngineCallContext
    {
        public string RequestId { get; set; }
    }
}

namespace Garvovex.Connectors.SDK.Common
{
    public static class LoggingService
    {
        public static string RepositoryName { get; set; }
        public static string LogName { get; set; }

        public static ILog GetLog()
        {
            return RepositoryName == null ? LogManager.GetLogger(typeof(LoggingService)) : LogManager.GetLogger(RepositoryName, LogName ?? "SDK");
        }
    }
}

namespace Garvovex.Connectors.SDK.Common.Logging
{
    using GarvovexView.Qvx.QvxLibrary;

    public static class SdkLogger
    {
        private static ILog _log;

        private static ILog Log => _log ?? LoggingService.GetLog();

        private static string Format(string message, EngineCallContext context) =>
            context?.RequestId == null ? message : $"[{context.RequestId}] {message}";

        public static void Info(string message, EngineCallContext context = null) => Log.Info(Format(message, context));

        public static void Warn(string message, EngineCallContext context = null) => Log.Warn(Format(message, context));

        public static void Error(string message, EngineCallContext context = null, Exception exception = null) => Log.Error(Format(message, context), exception);
    }
}
