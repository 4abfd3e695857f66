/*
 * Runs a program with no window, feeds it commands through standard input, and gathers its output
 * and error lines into the caller's lists before returning its exit code.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Garvovex.Installer.Utility.Command
{
    public class ProgramRunner : IProgramRunner
    {
        public int RunCommandsUsingProgram(string program, string args, List<string> commands, List<string> stdOut,
            List<string> stdErr, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? string.Empty
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                // Lines arrive on other threads, so each list is locked while a line is added; a
                // null Data marks the end of the stream and is dropped.
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (stdOut) stdOut.Add(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (stdErr) stdErr.Add(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                foreach (var command in commands)
                {
                    process.StandardInput.WriteLine(command);
                }
                // Closing input tells the program that no more commands come, so one that reads
                // until end of input can finish; without this, WaitForExit could wait forever.
                process.StandardInput.Close();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
