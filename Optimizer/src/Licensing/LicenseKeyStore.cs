/*
 * Finds and loads license data for a key or token entered by the user. A token starting with ST1-
 * is decoded directly from embedded Base64url JSON; any other value is used as a file name under
 * the roaming application-data keys folder and read as JSON. PersistResolvedLicense can then write
 * a decoded license to that folder under its Key, so later lookups of the plain key find a file.
 * The same folder supplies public.pem for signature checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Optimizer.Licensing
{
    public static class LicenseKeyStore
    {
        private const string AppDirName = "Optimizer";

        public static string PrimaryKeysDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDirName,
            "keys");

        /// <summary>
        /// Every search below walks this list in order, and it holds only the primary folder.
        /// </summary>
        public static IReadOnlyList<string> KeysDirectories =>
            new[] { PrimaryKeysDir };

        public static string GetLicensePath(string key)
        {
            foreach (var dir in KeysDirectories)
            {
                var path = Path.Combine(dir, key + ".json");
                if (File.Exists(path))
                    return path;
            }
            // When no file exists, the primary-folder path is still returned, so callers can use
            // it as the write target.
            return Path.Combine(PrimaryKeysDir, key + ".json");
        }

        public static string LoadPublicKeyPem()
        {
            try
            {
                foreach (var dir in KeysDirectories)
                {
                    var pemPath = Path.Combine(dir, "public.pem");
                    if (File.Exists(pemPath))
                        return File.ReadAllText(pemPath);
                }
            }
            catch
            {
                // A read failure and a missing file both give an empty string, so callers can't
                // tell them apart.
                return string.Empty;
            }

            return string.Empty;
        }

        public static string DescribeLookupLocations()
        {
            return PrimaryKeysDir;
        }

        public static bool TryLoadLicense(string keyOrToken, out LicenseModel? license, out string source)
        {
            license = null;
            source = string.Empty;
            if (string.IsNullOrWhiteSpace(keyOrToken))
                return false;

            var trimmedToken = keyOrToken.Trim();
            // A token that fails to decode falls through to the file lookup, which uses the whole
            // trimmed token as the file name.
            if (TryDecodeSelfContainedKey(trimmedToken, out license))
            {
                source = "self-contained";
                return license != null;
            }

            var path = GetLicensePath(trimmedToken);
            if (!File.Exists(path))
                return false;

            try
            {
                license = JsonSerializer.Deserialize<LicenseModel>(File.ReadAllText(path));
                source = path;
                return license != null;
            }
            catch
            {
                license = null;
                source = string.Empty;
                return false;
            }
        }

        public static void PersistResolvedLicense(LicenseModel license, string source)
        {
            // Only licenses whose source is the 'self-contained' marker are written; file-sourced
            // licenses are already on disk.
            if (source != "self-contained")
                return;

            try
            {
                Directory.CreateDirectory(PrimaryKeysDir);
                // GetLicensePath returns an existing file when one exists, so an earlier copy
                // under the same key is overwritten.
                var path = GetLicensePath(license.Key);
                File.WriteAllText(path, JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        private static bool TryDecodeSelfContainedKey(string token, out LicenseModel? license)
        {
            license = null;

            try
            {
                const string prefix = "ST1-";
                if (!token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Every dash after the prefix is removed before decoding, so grouped input such as
                // ST1-AbCd-EfGh becomes AbCdEfGh.
                var encoded = token[prefix.Length..].Replace("-", string.Empty).Trim();
                var json = Encoding.UTF8.GetString(Base64UrlDecode(encoded));
                license = JsonSerializer.Deserialize<LicenseModel>(json);
                return license != null;
            }
            catch
            {
                license = null;
                return false;
            }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            // Base64 length must be a multiple of four: a 10-character value has remainder 2 and
            // gets '==', an 11-character one gets '='. A remainder of 1 is left as is, so
            // FromBase64String throws and the caller returns false.
            switch (padded.Length % 4)
            {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
            }

            return Convert.FromBase64String(padded);
        }
    }
}
