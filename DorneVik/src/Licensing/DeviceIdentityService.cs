/*
 * Derives a per-machine fingerprint. It reads the MachineGuid registry value and serial or ID
 * fields from five WMI classes, joins them with a fixed version tag and the OS platform name, and
 * hashes the result with SHA-256. Both readers swallow errors, so a missing value contributes an
 * empty string instead of throwing. The hash can therefore always be computed, but it changes if a
 * source starts or stops answering.
 */
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DorneVik.Licensing
{
    public sealed class DeviceIdentityService
    {
        public DeviceIdentity Get()
        {
            // Do not include volatile network interfaces or virtual disks.
            var machineGuid = ReadRegistry(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? "";
            var board = ReadWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
            var bios = ReadWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            var cpu = ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            var product = ReadWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            var physicalDisk = ReadWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0 AND SerialNumber IS NOT NULL", "SerialNumber");

            // The fields are joined with the unit separator U+001F so adjacent values cannot run
            // together. Changing the tag, the order or any component changes every device hash.
            string[] components = ["DorneVik-DeviceIdentity-v2", machineGuid, board, bios, cpu, product, physicalDisk, Environment.OSVersion.Platform.ToString()];
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001f', components)));
            return new DeviceIdentity
            {
                Hash = Convert.ToHexString(bytes).ToLowerInvariant(),
                Name = Environment.MachineName,
                OsVersion = Environment.OSVersion.VersionString
            };
        }

        private static string? ReadRegistry(string path, string name)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                // Yields null when the key or the value is absent, and Get turns that into an
                // empty string.
                return key?.GetValue(name)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static string ReadWmi(string query, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                // Returns the property of the first result only. An empty result set falls through
                // to the empty string below.
                foreach (ManagementObject item in searcher.Get())
                    using (item) return item[property]?.ToString() ?? "";
            }
            catch
            {
            }

            return "";
        }
    }

    public sealed class DeviceIdentity
    {
        public string Hash { get; init; } = "";
        public string Name { get; init; } = "";
        public string OsVersion { get; init; } = "";
    }
}
