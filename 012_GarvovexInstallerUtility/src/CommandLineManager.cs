/*
 * Turns the installer's argument array into a CommandlineConfiguration through a fixed series of
 * checks. Three cases return at once: no arguments opens the UI, the uninstall-patch triple forces
 * an uninstall without starting services, and any help switch shows help. Otherwise the
 * configuration starts at Ui and is built up from install, uninstall, startservices, log= and
 * unpack= arguments. Unpack is checked last, so a valid unpack= overrides every earlier operation,
 * while unpack without '=' discards everything for Help.
 */
using Garvovex.Installer.Utility.Interfaces;
using System;
using System.Linq;

namespace Garvovex.Installer.Utility
{
    public class CommandLineManager : ICommandLineManager
    {
        /// <summary>
        /// The matching arguments are counted, and the plain uninstall case needs that count to
        /// equal this set's length of three.
        /// </summary>
        private readonly string[] BundleUninstallPatchStrings = { "-uninstall", "-quiet", "-burn.related.patch" };
        private readonly string[] Help = { "-?", "-h", "help", "/h", "/?" };

        private const string StartServices = "startservices";
        private const string Install = "install";
        private const string Uninstall = "uninstall";
        private const string LogPath = "log";
        private const string Unpack = "unpack";

        public CommandlineConfiguration HandleCommandLine(string[] commandLineArguments)
        {
            if (commandLineArguments.Length == 0)
            {
                return new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Ui };
            }

            // Check if plain uninstall (used when invoked by back end)
            if (commandLineArguments.Count(x => BundleUninstallPatchStrings.Contains(x)) == BundleUninstallPatchStrings.Length)
            {
                return new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Uninstall, StartServices = false };
            }

            // Handle commandline help argument
            if (commandLineArguments.Count(x => Help.Contains(x)) > 0)
            {
                return new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Help };
            }


            // Exact, case-sensitive matches, so "Install" or "install=x" does not count.
            var install = commandLineArguments.Any(x => x.Equals(Install));
            var uninstall = commandLineArguments.Any(x => x.Equals(Uninstall));
            var commandLineConfiguration = new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Ui };

            if (install) commandLineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Install;
            if (uninstall) commandLineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Uninstall;

            if (commandLineArguments.Any(x => x.Equals(StartServices))) commandLineConfiguration.StartServices = true;

            string logArgument;
            // Only the first argument beginning with "log" is used, and only with '='; the path is
            // the text after it, so "log=C:\setup.txt" gives "C:\setup.txt".
            if (!string.IsNullOrEmpty(logArgument = commandLineArguments.FirstOrDefault(x => x.StartsWith(LogPath))))
            {
                if (logArgument.Contains("=")) commandLineConfiguration.LogPath = logArgument.Split('=')[1];
            }

            // Runs after both assignments, so asking for both overrides either one.
            if (install && uninstall) commandLineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Incompatible;

            string unpackArgument;
            if (!string.IsNullOrEmpty(unpackArgument = commandLineArguments.FirstOrDefault(x => x.StartsWith(Unpack))))
            {
                if (!unpackArgument.Contains("=")) return new CommandlineConfiguration { LaunchOperation = CommandLineInstallOperationEnum.Help };
                commandLineConfiguration.UnpackPath = unpackArgument.Split('=')[1];
                commandLineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Unpack;
            }

            return commandLineConfiguration;
        }
    }
}
