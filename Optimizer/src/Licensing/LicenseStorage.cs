/*
 * Keeps the activated license in a single file under the roaming application-data folder,
 * encrypted with Windows DPAPI for the current user. The device ID is passed as extra entropy, so
 * LoadActivation must get the same ID that SaveActivation used or decryption fails and it returns
 * null. Each operation logs and swallows exceptions instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Licensing
{
    public static class LicenseStorage
    {
        private static readonly string AppDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Optimizer");

        private static readonly string LicDir = Path.Combine(AppDir, "license");
        private static readonly string LicFile = Path.Combine(LicDir, "activation.bin");

        public static void SaveActivation(LicenseModel license, string deviceId)
        {
            try
            {
                if (!Directory.Exists(LicDir))
                    Directory.CreateDirectory(LicDir);

                var json = JsonSerializer.Serialize(license);
                var jsonBytes = Encoding.UTF8.GetBytes(json);

                // Encrypt with DPAPI
                var encryptedBytes = ProtectedData.Protect(
                    jsonBytes,
                    Encoding.UTF8.GetBytes(deviceId),
                    DataProtectionScope.CurrentUser);

                // Overwrites any earlier activation, so only one is stored at a time.
                File.WriteAllBytes(LicFile, encryptedBytes);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        public static LicenseModel? LoadActivation(string deviceId)
        {
            try
            {
                if (!File.Exists(LicFile))
                    return null;

                var encryptedBytes = File.ReadAllBytes(LicFile);
                // Unprotect throws for a different user, a different device ID or a damaged file;
                // the catch turns each of these into null.
                var jsonBytes = ProtectedData.Unprotect(
                    encryptedBytes,
                    Encoding.UTF8.GetBytes(deviceId),
                    DataProtectionScope.CurrentUser);

                var json = Encoding.UTF8.GetString(jsonBytes);
                return JsonSerializer.Deserialize<LicenseModel>(json);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return null;
            }
        }

        public static void ClearActivation()
        {
            try
            {
                // The delete is skipped when the file is absent, so clearing twice does not log an
                // error.
                if (File.Exists(LicFile))
                    File.Delete(LicFile);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }
    }
}
