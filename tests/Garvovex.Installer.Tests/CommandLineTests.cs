/*
 * Feeds space-split argument strings to CommandLineManager and checks the chosen operation, the
 * start-services flag, and the log and unpack paths.
 */
using Garvovex.Installer.Utility;

namespace Garvovex.Installer.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// Traced cases: "install uninstall" is Incompatible, but adding unpack=/tmp/u makes it
        /// Unpack; a bare "unpack" or any "/?" gives Help; "log" without "=" leaves LogPath null;
        /// dashed switches still select Uninstall, where startservices stays false.
        /// </summary>
        [Theory]
        [InlineData("", CommandLineInstallOperationEnum.Ui, false, null, null)]
        [InlineData("install startservices log=/tmp/p.log", CommandLineInstallOperationEnum.Install, true, "/tmp/p.log", null)]
        [InlineData("uninstall", CommandLineInstallOperationEnum.Uninstall, false, null, null)]
        [InlineData("-uninstall -quiet -burn.related.patch startservices", CommandLineInstallOperationEnum.Uninstall, false, null, null)]
        [InlineData("install uninstall", CommandLineInstallOperationEnum.Incompatible, false, null, null)]
        [InlineData("install /?", CommandLineInstallOperationEnum.Help, false, null, null)]
        [InlineData("install uninstall unpack=/tmp/u", CommandLineInstallOperationEnum.Unpack, false, null, "/tmp/u")]
        [InlineData("install log", CommandLineInstallOperationEnum.Install, false, null, null)]
        [InlineData("unpack", CommandLineInstallOperationEnum.Help, false, null, null)]
        public void CommandLineChoosesTheMode(string arguments, CommandLineInstallOperationEnum operation, bool startServices,
            string logPath, string unpackPath)
        {
            // RemoveEmptyEntries turns the empty string into no arguments, which must give the Ui
            // mode.
            var configuration = new CommandLineManager().HandleCommandLine(arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(operation, configuration.LaunchOperation);
            Assert.Equal(startServices, configuration.StartServices);
            Assert.Equal(logPath, configuration.LogPath);
            Assert.Equal(unpackPath, configuration.UnpackPath);
        }
    }
}
