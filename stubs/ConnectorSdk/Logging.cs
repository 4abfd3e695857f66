// Stand-in for the connector SDK's logging (LoggingService, SdkLogger, StandardL4NAppenders) and the
// engine library's call context and loggers (QvxLogger, ILogger, LoggingLevel): called members only,
// writing through log4net.
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;

namespace GarvovexView.Qvx.QvxLibrary
{
    /// <summary>The engine request a log line belongs to.</summary>
    public class EngineCallContext
    {
        public string RequestId { get; set; }
    }
}

namespace GarvovexView.Qvx.QvxLibrary.Logging
{
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public interface ILogger
    {
        void Log(Type type, LoggingLevel level, string message, Exception exception, IDictionary<string, string> additionalInfo = null);

        void Shutdown();
    }

    /// <summary>The engine library's own logger (the QVX logger of the pipe named at start).</summary>
    public static class QvxLogger
    {
        public static ILog Log { get; private set; }

        public static void Configure(ILog log, string pipeName, bool traceEnabled, bool debugEnabled)
        {
            Log = log;
        }
    }
}

namespace Garvovex.Connectors.SDK.Common
{
    public enum StandardL4NAppenders
    {
        Odbc,
        Console
    }

    public static class LoggingService
    {
        private const string Pattern = "%date{yyyyMMddTHHmmss.fffzzzz}\t[%thread]\t%property{productVersion}\t%-5level\t%property{pipeName}\t%property{datasource}\t%message%newline%exception";

        public static string RepositoryName { get; set; }
        public static string LogName { get; set; }

        /// <summary>
        /// Odbc: a rolling file under the user's local application data folder; Console: standard
        /// error (standard output carries the answers to the engine).
        /// </summary>
        public static IAppender GetDefaultAppender(StandardL4NAppenders kind)
        {
            var layout = new PatternLayout(Pattern);
            AppenderSkeleton appender;
            if (kind == StandardL4NAppenders.Console)
            {
                appender = new ConsoleAppender { Target = ConsoleAppender.ConsoleError, Layout = layout };
            }
            else
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Garvovex", "Connectors");
                appender = new RollingFileAppender
                {
                    File = Path.Combine(folder, kind.ToString().ToLowerInvariant() + "-connector.log"),
                    AppendToFile = true,
                    MaximumFileSize = "10MB",
                    MaxSizeRollBackups = 10,
                    Layout = layout
                };
            }
            appender.Name = kind.ToString();
            appender.ActivateOptions();
            return appender;
        }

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

        public static void Configure(ILog log, string pipeName, bool traceEnabled)
        {
            _log = log;
        }

        private static string Format(string message, EngineCallContext context) =>
            context?.RequestId == null ? message : $"[{context.RequestId}] {message}";

        public static void Info(string message, EngineCallContext context = null) => Log.Info(Format(message, context));

        public static void Warn(string message, EngineCallContext context = null) => Log.Warn(Format(message, context));

        public static void Error(string message, EngineCallContext context = null, Exception exception = null) => Log.Error(Format(message, context), exception);
    }
}
