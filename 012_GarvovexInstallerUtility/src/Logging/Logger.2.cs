/*
 * Static front for one IPatchLogger shared by the whole process; SetLogger must be called before
 * AppendToLog, while GetLogPath returns an empty string when no logger is set.
 */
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
            return PatchLogger != null ? PatchLogger.GetLogPath() : string.Empty;
        }

    }
}
