/*
 * Writes timestamped lines to a log file that is created up front, either in the temp folder with
 * a name built from the current time or at a path the caller supplies. Each AppendToLog call opens
 * the file, appends one line and closes it again, so nothing is held open between calls.
 */
using System;
using System.IO;

namespace Garvovex.Installer.Utility
{
    public class HybridLogger : IPatchLogger
    {
        private string _logFilePath;

        public HybridLogger()
        {
            _logFilePath = Path.Combine(Path.GetTempPath(), "Garvovex_Sense_update_" + DateTime.Now.ToString("yyyyMMddhhmmss") + ".log");
            var file = File.Create(_logFilePath);
            file.Close();
        }

        /// <summary>
        /// The supplied path must not exist yet: a missing directory is created, but an existing
        /// file raises an exception rather than being reused or overwritten.
        /// </summary>
        public HybridLogger(string logFilePath)
        {
            _logFilePath = logFilePath;

            if (!Directory.Exists(Path.GetDirectoryName(logFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            }
            
            if (File.Exists(_logFilePath))
            {
                throw new Exception("Log file already exists.");
            }
            
            var file = File.Create(_logFilePath);
            file.Close();
        }

        public void AppendToLog(string logMessage)
        {
            // The timestamp is DateTime.Now in its default string form for the current culture.
            string text = string.Format("{0} - {1}", DateTime.Now, logMessage);
            File.AppendAllLines(_logFilePath, new[] {text});
        }

        public string GetLogPath()
        {
            return _logFilePath;
        }
    }
}
