/*
 * Derives a short machine identifier from the processor ID and the baseboard serial, both read
 * through WMI; LicenseValidator compares it with the identifier signed into a licence.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace JalnoBex.Licensing
{
    public static class HardwareFingerprint
    {
        public static string GetDeviceId()
        {
            var cpu = GetWmiProperty("Win32_Processor", "ProcessorId");
            var board = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
            var raw = cpu + "-" + board;
            // The SHA-256 hex string is 64 characters long, and the first 16 keep 8 bytes, so the
            // same processor and board always give the same 16 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16);
        }

        private static string GetWmiProperty(string wmiClass, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass);
                using var collection = searcher.Get();
                foreach (ManagementObject item in collection)
                {
                    using (item)
                    {
                        // Only the first result is used, and a null property gives an empty
                        // string; a query error or an empty result falls through to "UNKNOWN_HW".
                        return item[property]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch
            {
            }

            return "UNKNOWN_HW";
        }
    }
}
