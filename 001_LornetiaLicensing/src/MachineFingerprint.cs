/*
 * Builds the machine ID that signed codes and stored license states are compared against. The ID
 * is 32 uppercase hex characters taken from a SHA-256 of the processor ID, baseboard serial and
 * first disk serial read through WMI. Because GetWmiValue absorbs its own errors and returns
 * "UNKNOWN", the environment-based fallback runs only when something outside those queries throws.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Lornetia.Licensing
{
    public static class MachineFingerprint
    {
        /// <summary>
        /// The three values are joined with "|", as in "cpuid|board|UNKNOWN". The first 16 of the
        /// 32 hash bytes become 32 hex characters. Any hardware change alters the ID and
        /// invalidates codes issued for it.
        /// </summary>
        public static string Generate()
        {
            try
            {
                var cpuId = GetWmiValue("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
                var boardId = GetWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
                var diskId = GetWmiValue("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0", "SerialNumber");

                var combined = $"{cpuId}|{boardId}|{diskId}";

                using var sha256 = SHA256.Create();
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                var sb = new StringBuilder();
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return GenerateFallback();
            }
        }

        /// <summary>
        /// Returns the first non-empty value among the query results. No results or a query error
        /// give "UNKNOWN", so missing information still yields a stable ID.
        /// </summary>
        private static string GetWmiValue(string query, string columnName)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    var value = obj[columnName]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
            catch
            {
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Uses the machine name, processor count, system drive and OS version string. Renaming the
        /// machine or an OS update that changes the version string changes this ID.
        /// </summary>
        private static string GenerateFallback()
        {
            var machineName = Environment.MachineName;
            var cpuCount = Environment.ProcessorCount;
            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            var osVersion = Environment.OSVersion.VersionString;

            var combined = $"{machineName}|{cpuCount}|{systemDrive}|{osVersion}";

            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                sb.Append(hashBytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
