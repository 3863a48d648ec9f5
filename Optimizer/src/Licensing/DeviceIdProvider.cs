/*
 * Builds a device fingerprint from the machine name plus the first processor ID and first
 * baseboard serial number read through WMI, hashed with SHA-256 and returned as URL-safe Base64
 * without padding. Each WMI query fails quietly on its own, so a value that can't be read simply
 * drops out of the hashed text. If anything else throws, a second fingerprint is hashed from the
 * machine name, user domain and OS version joined with '|', so the method returns a value instead
 * of throwing.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Optimizer.Licensing
{
    public static class DeviceIdProvider
    {
        public static string GetDeviceId()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(Environment.MachineName);

                try
                {
                    using (var mo = new ManagementObjectSearcher("select ProcessorId from Win32_Processor"))
                    {
                        // Only the first returned object is read; the break leaves the loop even
                        // when that object's ID is empty, so later processors are never consulted.
                        foreach (ManagementObject mObj in mo.Get())
                        {
                            var id = mObj["ProcessorId"]?.ToString();
                            if (!string.IsNullOrEmpty(id))
                            {
                                sb.Append(id);
                            }
                            break;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    using (var mo = new ManagementObjectSearcher("select SerialNumber from Win32_BaseBoard"))
                    {
                        foreach (ManagementObject mObj in mo.Get())
                        {
                            var sn = mObj["SerialNumber"]?.ToString();
                            if (!string.IsNullOrEmpty(sn))
                            {
                                sb.Append(sn);
                            }
                            break;
                        }
                    }
                }
                catch
                {
                }

                using (var sha = SHA256.Create())
                {
                    var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    var hash = sha.ComputeHash(bytes);
                    // A 32-byte hash is 44 Base64 characters ending in one '=', so the result is
                    // 43 characters, with '-' and '_' in place of '+' and '/'.
                    return Convert.ToBase64String(hash).Replace("=", "").Replace('+', '-').Replace('/', '_');
                }
            }
            catch
            {
                var fallback = new[] { Environment.MachineName, Environment.UserDomainName, Environment.OSVersion.VersionString };
                var combined = string.Join("|", fallback);
                using (var sha = SHA256.Create())
                {
                    var bytes = Encoding.UTF8.GetBytes(combined);
                    var hash = sha.ComputeHash(bytes);
                    return Convert.ToBase64String(hash).Replace("=", "").Replace('+', '-').Replace('/', '_');
                }
            }
        }
    }
}
