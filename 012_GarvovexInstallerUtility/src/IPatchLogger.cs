/*
 * Logging contract: append a message and report the log's path.
 */
namespace Garvovex.Installer.Utility
{
    public interface IPatchLogger
    {
        void AppendToLog(string logMessage);
        string GetLogPath();
    }
}
