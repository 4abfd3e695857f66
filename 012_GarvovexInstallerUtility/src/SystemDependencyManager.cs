/*
 * Wraps the machine name, environment variables, executable path, process lookup and program
 * launch behind ISystemDependencyManager.
 */
using Garvovex.Installer.Utility.Interfaces;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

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
      // The running program's file (the installer's exe); empty whenever it cannot be read.
      try
      {
          return Environment.ProcessPath ?? string.Empty;
      }
      catch
      {
          return string.Empty;
      }
    }

    public bool IsProcessRunning(string processName)
    {
      // Matches the name without its .exe extension; true when at least one such process exists.
      return Process.GetProcessesByName(processName).Any();
    }

    public void LaunchProgram(string path)
    {
      // Shell execution lets the path be a document as well as a program.
      Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
  }
}
