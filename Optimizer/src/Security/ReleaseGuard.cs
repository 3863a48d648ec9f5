/*
 * Checks at launch that installed files match an encrypted manifest stored next to the executable.
 * The manifest is AES-CBC ciphertext preceded by a 16-byte IV, with the key derived as the SHA-256
 * of a fixed string. After decryption, each required entry's file is hashed and compared with the
 * listed SHA-256 hex. A missing manifest lets launch go ahead; an empty manifest, a missing or
 * changed file, or any exception fails with a user-facing message in Portuguese.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Security;

public static class ReleaseGuard
{
    private const string ReleaseFileName = "release.dat";
    private const string ReleaseKey = "RELEASE_KEY_PLACEHOLDER";

    public static bool ValidateLaunch(out string message)
    {
        message = string.Empty;
        try
        {
            var releasePath = Path.Combine(AppContext.BaseDirectory, ReleaseFileName);
            if (!File.Exists(releasePath))
            {
                Logger.Log("ReleaseGuard: release.dat ausente; modo desenvolvimento.");
                return true;
            }

            var manifest = DecryptManifest(File.ReadAllBytes(releasePath));
            if (manifest == null || manifest.Files.Count == 0)
            {
                message = "Pacote de lancamento invalido.";
                return false;
            }

            foreach (var file in manifest.Files.Where(f => f.Required))
            {
                // The path {app} stands for the running executable; any other path is relative to
                // the application base directory.
                var fullPath = string.Equals(file.Path, "{app}", StringComparison.OrdinalIgnoreCase)
                    ? Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LanvoTo.exe")
                    : Path.Combine(AppContext.BaseDirectory, file.Path);

                if (!File.Exists(fullPath))
                {
                    message = $"Arquivo essencial ausente: {file.Path}";
                    return false;
                }

                var actualHash = ComputeSha256(fullPath);
                // Convert.ToHexString gives uppercase hex, so case is ignored and lowercase
                // manifest hashes still match.
                if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    message = $"Arquivo alterado ou corrompido: {file.Path}";
                    return false;
                }
            }

            Logger.Log($"ReleaseGuard: pacote validado ({manifest.Release}).");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            message = "Falha ao validar pacote de lancamento.";
            return false;
        }
    }

    private static ReleaseManifest? DecryptManifest(byte[] payload)
    {
        // A payload of 16 bytes or fewer has no ciphertext after the IV.
        if (payload.Length <= 16)
            return null;

        var iv = payload.Take(16).ToArray();
        var encrypted = payload.Skip(16).ToArray();
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(ReleaseKey));
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        // A wrong key or bad padding throws here, and ValidateLaunch catches it and reports a
        // failed validation.
        var json = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return JsonSerializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(json));
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private sealed class ReleaseManifest
    {
        public string Release { get; set; } = string.Empty;
        public List<ReleaseFile> Files { get; set; } = new();
    }

    private sealed class ReleaseFile
    {
        public string Path { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        /// <summary>
        /// An entry counts as required when the JSON leaves out this flag.
        /// </summary>
        public bool Required { get; set; } = true;
    }
}
