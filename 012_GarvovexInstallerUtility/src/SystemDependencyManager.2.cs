/*
 * Wraps machine and process queries from Environment, Assembly and Process behind
 * ISystemDependencyManager, so other code reaches them through an interface.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    public class SystemDependencyManager : ISystemDependencyManager
    {
        public string GetMachineName()
        {
            return Environment.MachineName;
        }

        public string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public string GetExecutingFilePath()
        {
            try
            {
                // GetEntryAssembly can return null when managed code is hosted from unmanaged
                // code; the resulting exception, like any other here, gives an empty string.
                return Assembly.GetEntryAssembly().Location;
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsProcessRunning(string processName)
        {
            // processName is matched without the .exe extension, as Process.GetProcessesByName
            // expects.
            bool processIsRunning = Process.GetProcessesByName(processName).Any();
            return processIsRunning;
        }

        public void LaunchProgram(string path)
        {
            Process.Start(path);
        }
    }
}
