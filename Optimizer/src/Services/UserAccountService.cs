/*
 * Keeps one local user account as indented JSON in the roaming application data folder and checks
 * logins against it. Register looks up a license key, verifies its signature against the public
 * key PEM and its validity, and binds the current device within the license's device limit. It
 * then writes the account, the activation and the license. SaveActivatedLicense writes an account
 * for an already activated license, either without credentials, which Login always rejects, or
 * with a salted hash. Login reloads the file, checks the name and password, then re-verifies the
 * license for this device. Each save overwrites the single account file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optimizer.Licensing;
using Optimizer.Utils;

namespace Optimizer.Services;

public class UserAccountService
{
    /// <summary>
    /// Load never creates this folder; each save method creates it just before writing.
    /// </summary>
    private static readonly string AccountDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Optimizer",
        "account");
    private static readonly string AccountFile = Path.Combine(AccountDir, "user.json");

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON; read and parse errors
    /// are logged, not thrown.
    /// </summary>
    public UserAccount? Load()
    {
        try
        {
            if (!File.Exists(AccountFile))
                return null;

            var json = File.ReadAllText(AccountFile);
            return JsonSerializer.Deserialize<UserAccount>(json);
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return null;
        }
    }

    public bool Login(string userName, string password)
    {
        // Only one account file exists, so a login is always checked against the account saved
        // last.
        var account = Load();
        if (account is null)
            return false;

        // The user name is compared ignoring case, but the password hashes below are compared with
        // exact string equality.
        if (!string.Equals(account.UserName, userName, StringComparison.OrdinalIgnoreCase))
            return false;

        // Key-only accounts are saved with no salt and no hash, so they match no password.
        if (string.IsNullOrEmpty(account.Salt))
            return false;

        // Accounts saved before the slow hash keep their single SHA-256 digest, so both are accepted.
        var expectedHash = Hash(password, account.Salt);
        if (account.PasswordHash != expectedHash && account.PasswordHash != LegacyHash(password, account.Salt))
            return false;

        // A correct password alone is not enough: this device must still hold a matching
        // activation, and the license must still verify.
        return IsCurrentDeviceLicensed(account);
    }

    public void SaveActivatedLicense(LicenseModel license)
    {
        try
        {
            if (!Directory.Exists(AccountDir))
                Directory.CreateDirectory(AccountDir);

            // Salt and hash are left empty, so Login rejects this account at its salt check. It
            // only records the key and plan.
            var account = new UserAccount
            {
                UserName = string.IsNullOrWhiteSpace(license.User) ? "Cliente LanvoTo" : license.User,
                Salt = string.Empty,
                PasswordHash = string.Empty,
                LicenseKey = license.Key,
                Plan = license.Plan.ToString(),
                RegisteredAt = DateTime.UtcNow
            };

            File.WriteAllText(AccountFile, JsonSerializer.Serialize(account, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }

    public void SaveActivatedLicense(LicenseModel license, string userName, string password)
    {
        try
        {
            if (!Directory.Exists(AccountDir))
                Directory.CreateDirectory(AccountDir);

            // The "N" format gives 32 hex digits without hyphens, and this text is used as the
            // salt.
            var salt = Guid.NewGuid().ToString("N");
            var account = new UserAccount
            {
                UserName = string.IsNullOrWhiteSpace(userName) ? "Cliente LanvoTo" : userName.Trim(),
                Salt = salt,
                PasswordHash = Hash(password ?? string.Empty, salt),
                LicenseKey = license.Key,
                Plan = license.Plan.ToString(),
                RegisteredAt = DateTime.UtcNow
            };

            File.WriteAllText(AccountFile, JsonSerializer.Serialize(account, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
        }
    }

    public RegisterResult Register(string userName, string password, string licenseKey)
    {
        // Whitespace-only values are rejected. The user name is trimmed later, but the password is
        // used exactly as typed.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return new RegisterResult(false, "Informe usuario e senha.");

        // licenseSource is kept so that PersistResolvedLicense can write the license back to where
        // it was found.
        if (!LicenseKeyStore.TryLoadLicense(licenseKey, out var license, out var licenseSource) || license == null)
            return new RegisterResult(false, "Key nao encontrada ou invalida.");

        var pk = LicenseKeyStore.LoadPublicKeyPem();
        if (string.IsNullOrWhiteSpace(pk))
            return new RegisterResult(false, "Chave publica nao configurada. Coloque public.pem junto das keys.");

        if (!LicenseValidator.VerifyLicenseSignature(license, pk))
            return new RegisterResult(false, "Assinatura da licenca invalida.");

        if (!LicenseValidator.IsLicenseValid(license))
            return new RegisterResult(false, "Licenca invalida ou expirada.");

        var deviceId = DeviceIdProvider.GetDeviceId();
        // A device that is already bound skips the limit check, so registering again on the same
        // PC succeeds even when the license is full.
        if (!license.BoundDeviceIds.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
        {
            // Math.Max lets a DevicesAllowed of 0 still admit one device. With DevicesAllowed 2
            // and two other bound ids, Count 2 >= 2 rejects.
            if (license.BoundDeviceIds.Count >= Math.Max(1, license.DevicesAllowed))
                return new RegisterResult(false, "Licenca ja vinculada ao limite de PCs permitido.");

            license.BoundDeviceIds.Add(deviceId);
            // ActivatedAt is set only on the first binding, and these changes stay in memory until
            // the writes below.
            license.ActivatedAt ??= DateTime.UtcNow;
        }

        var salt = Guid.NewGuid().ToString("N");
        var account = new UserAccount
        {
            UserName = userName.Trim(),
            Salt = salt,
            PasswordHash = Hash(password, salt),
            LicenseKey = license.Key,
            Plan = license.Plan.ToString(),
            RegisteredAt = DateTime.UtcNow
        };

        try
        {
            if (!Directory.Exists(AccountDir))
                Directory.CreateDirectory(AccountDir);

            // The account file is written before the activation and license writes, so if a later
            // write throws, the account exists even though failure is reported.
            File.WriteAllText(AccountFile, JsonSerializer.Serialize(account, new JsonSerializerOptions { WriteIndented = true }));

            LicenseStorage.SaveActivation(license, deviceId);
            LicenseKeyStore.PersistResolvedLicense(license, licenseSource);

            // The key file is rewritten, with the updated device list, only when it already
            // exists.
            var keyPath = LicenseKeyStore.GetLicensePath(license.Key);
            if (File.Exists(keyPath))
                File.WriteAllText(keyPath, JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true }));

            return new RegisterResult(true, "Conta registrada.");
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return new RegisterResult(false, "Falha ao salvar conta.");
        }
    }

    private static string Hash(string password, string salt)
    {
        // PBKDF2 with SHA-256 and 100000 iterations over the salt's UTF-8 bytes. The 32-byte key is
        // 44 Base64 characters.
        using var pbkdf2 = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 100_000, HashAlgorithmName.SHA256);
        // The same password and salt always give the same string, and Login relies on this when it
        // recomputes the hash.
        return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    private static string LegacyHash(string password, string salt)
    {
        // The password, a colon and the salt are joined and hashed once.
        var bytes = Encoding.UTF8.GetBytes(password + ":" + salt);
        return Convert.ToBase64String(SHA256.HashData(bytes));
    }

    private static bool IsCurrentDeviceLicensed(UserAccount account)
    {
        // Each step returns false on the first failed check; the activation is saved again only
        // after every check passes.
        var deviceId = DeviceIdProvider.GetDeviceId();
        var activation = LicenseStorage.LoadActivation(deviceId);
        if (activation is null)
            return false;

        // The stored activation must be for the account's key, compared ignoring case.
        if (!string.Equals(activation.Key, account.LicenseKey, StringComparison.OrdinalIgnoreCase))
            return false;

        var pk = LicenseKeyStore.LoadPublicKeyPem();
        if (string.IsNullOrWhiteSpace(pk))
            return false;

        // The license is reloaded and verified again rather than trusting the saved activation
        // alone.
        if (!LicenseKeyStore.TryLoadLicense(account.LicenseKey, out var license, out _) || license == null)
            return false;

        if (!LicenseValidator.VerifyLicenseSignature(license, pk))
            return false;

        if (!LicenseValidator.IsLicenseValid(license))
            return false;

        if (!license.BoundDeviceIds.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
            return false;

        LicenseStorage.SaveActivation(license, deviceId);

        return true;
    }
}

/// <summary>
/// Shape of the saved JSON. Plan holds the license plan as text and defaults to "Free", and
/// RegisteredAt is written in UTC.
/// </summary>
public class UserAccount
{
    public string UserName { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string Plan { get; set; } = "Free";
    public DateTime RegisteredAt { get; set; }
}

/// <summary>
/// Message holds the text to show the user for both success and failure.
/// </summary>
public readonly record struct RegisterResult(bool Succeeded, string Message);
