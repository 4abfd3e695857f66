/*
 * Writes each message, plus the exception's message when present, as lines appended to log.txt in
 * the common application data folder and echoed to the console; level, type and extra info are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GarvovexView.Qvx.QvxLibrary.Logging;

public class ConsoleLogger : ILogger
{
    public void Log(Type type, LoggingLevel level, string message, Exception exception,
        IDictionary<string, string> additionalInfo = null)
    {
        WriteLine(message);
        if (exception != null)
        {
            WriteLine(exception.Message);
        }
    }


    public void Shutdown()
    {
    }

    private void WriteLine(string message)
    {
        // Errors are swallowed, and a failed file append also skips the console write that follows
        // it.
        try
        {
            File.AppendAllLines(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "log.txt"), new[]{message});
            Console.WriteLine(message);
        }
        catch
        {
        }
    }
}
