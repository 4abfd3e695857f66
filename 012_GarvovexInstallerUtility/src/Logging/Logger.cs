/*
 * Static holder for one IPatchLogger; SetLogger must run before AppendToLog, which otherwise
 * dereferences null, while GetLogPath returns an empty string when none is set.
 */
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.Logging
{
    public static class Logger
    {
        private static IPatchLogger PatchLogger { get; set; }

        public static void SetLogger(IPatchLogger logger)
        {
            PatchLogger = logger;
        }

        public static void AppendToLog(string logMessage)
        {
            PatchLogger.AppendToLog(logMessage);
        }

        public static string GetLogPath()
        {
            return PatchLogger?.GetLogPath() ?? string.Empty;
        }
    }
}
