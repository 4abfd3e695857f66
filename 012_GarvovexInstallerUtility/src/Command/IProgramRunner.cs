using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Command
{
    public interface IProgramRunner
    {
        /// <summary>
        /// Runs program with args, writes each of commands to its standard input, collects its
        /// output lines and returns its exit code. workingDirectory null means the current one.
        /// </summary>
        int RunCommandsUsingProgram(string program, string args, List<string> commands, List<string> stdOut,
            List<string> stdErr, string workingDirectory);
    }
}
