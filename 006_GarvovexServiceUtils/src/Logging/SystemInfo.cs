/*
 * Builds a multi-line, readable report of the host. It covers OS, runtime and core count, each
 * ready drive's label, format, free space and total space, and each network interface's status and
 * DNS settings. Every call queries the system again. The drive and network sections each catch
 * their own expected exceptions and append a fallback line, so one failing source does not stop
 * the report; other exceptions propagate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Garvovex.ServiceUtils.Logging
{
    public class SystemInfo
    {
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine("System information");
            builder.AppendLine("----------------------------------------");
            builder.AppendLine("Operating system: " + RuntimeInformation.OSDescription);
            builder.AppendLine("Framework: " + RuntimeInformation.FrameworkDescription);
            builder.AppendLine($"Number of processor cores: {Environment.ProcessorCount}");

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drives that are not ready, such as an empty removable drive, are skipped.
                    if (drive.IsReady)
                    {
                        // Invariant culture fixes '.' as the decimal point; for example,
                        // 5368709120 bytes shows as 5.00 GB(s).
                        var freeDiskSpaceInBytes = $"{drive.AvailableFreeSpace} bytes ({ConvertBytesToGigaBytes(drive.AvailableFreeSpace).ToString("0.00", CultureInfo.InvariantCulture)} GB(s))";
                        var totalDiskSpaceInBytes = $"{drive.TotalSize} bytes ({ConvertBytesToGigaBytes(drive.TotalSize).ToString("0.00", CultureInfo.InvariantCulture)} GB(s))";

                        builder.AppendLine("Disk " + drive.Name + ": Volume label: " + drive.VolumeLabel + ", File System: " + drive.DriveFormat + ", Free space: " + freeDiskSpaceInBytes + ", Total disk space: " + totalDiskSpaceInBytes);
                    }
                }
            }
            catch (IOException)
            {
                // Lines for drives listed before the failure stay above this fallback.
                builder.AppendLine("No drive info available.");
            }
            catch (UnauthorizedAccessException)
            {
                builder.AppendLine("No drive info available.");
            }

            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var networkInterfaceProperties = networkInterface.GetIPProperties();
                    // Speed is as reported by the interface, in bits per second.
                    builder.AppendLine($"Network Interface Card (NIC) {networkInterface.Name}: Id: {networkInterface.Id}, Inbound only: {networkInterface.IsReceiveOnly}, Status: {networkInterface.OperationalStatus}, Speed: {networkInterface.Speed}, Multicast: {networkInterface.SupportsMulticast}, DNS Enabled: {networkInterfaceProperties.IsDnsEnabled}, DNS suffix: {networkInterfaceProperties.DnsSuffix}, Dynamic DNS: {networkInterfaceProperties.IsDynamicDnsEnabled}");
                }
            }
            catch (PlatformNotSupportedException)
            {
                // As with drives, interfaces listed before the failure remain in the report.
                builder.AppendLine("No network info available.");
            }
            catch (NetworkInformationException)
            {
                builder.AppendLine("No network info available.");
            }

            builder.AppendLine("----------------------------------------");

            return builder.ToString();
        }

        /// <summary>
        /// Divides by 1024 three times, so a GB here is 1,073,741,824 bytes.
        /// </summary>
        private static double ConvertBytesToGigaBytes(double bytes)
        {
            return (bytes / 1024d) / 1024d / 1024d;
        }
    }
}
