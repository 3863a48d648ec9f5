using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optimizer.Licensing;
using Optimizer.Services;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace Optimizer.Tests;

/// <summary>Licences here are signed by a throwaway test key; none is a product key.</summary>
public class LicensingTests
{
    private static readonly RSA TestKey = new RSACryptoServiceProvider(1024);

    private static string PublicPem()
    {
        using var writer = new StringWriter();
        new PemWriter(writer).WriteObject(DotNetUtilities.GetRsaPublicKey(TestKey.ExportParameters(false)));
        return writer.ToString();
    }

    private static LicenseModel Signed(Action<LicenseModel>? edit = null)
    {
        var license = new LicenseModel
        {
            Id = "teste", Key = "TESTE-LOCAL", Plan = LicensePlan.Monthly, User = "teste",
            CreatedAt = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), ExpiresAt = new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc)
        };
        edit?.Invoke(license);
        var bound = license.BoundDeviceIds;
        license.BoundDeviceIds = [];
        license.Signature = Convert.ToBase64String(TestKey.SignData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(license)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        license.BoundDeviceIds = bound;
        return license;
    }

    /// <summary>
    /// An ST1- token as the decoder reads it: base64url JSON, grouped by dashes. The decoder drops every
    /// dash first, so the payload must need no '-' (base64 '+'): escaped JSON without '~' never does.
    /// </summary>
    private static string Token(LicenseModel license)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(license))).TrimEnd('=').Replace('/', '_');
        Assert.DoesNotContain('+', encoded);
        return "ST1-" + string.Join("-", Enumerable.Range(0, (encoded.Length + 7) / 8).Select(i => encoded.Substring(i * 8, Math.Min(8, encoded.Length - i * 8))));
    }

    [Fact]
    public void Signature_VerifiesWithPemKey_AndFailsWhenTampered()
    {
        var license = Signed();
        license.ActivatedAt = DateTime.UtcNow;
        license.BoundDeviceIds = ["pc-1"];
        Assert.True(LicenseValidator.VerifyLicenseSignature(license, PublicPem()));

        license.Plan = LicensePlan.Lifetime;
        Assert.False(LicenseValidator.VerifyLicenseSignature(license, PublicPem()));
        Assert.False(LicenseValidator.VerifyLicenseSignature(Signed(), "nao e pem"));
    }

    [Fact]
    public void IsLicenseValid_NeedsActiveStatusAndNoPastExpiry()
    {
        Assert.True(LicenseValidator.IsLicenseValid(new LicenseModel { ExpiresAt = null }));
        Assert.True(LicenseValidator.IsLicenseValid(new LicenseModel { ExpiresAt = DateTime.UtcNow.AddHours(1) }));
        Assert.False(LicenseValidator.IsLicenseValid(new LicenseModel { ExpiresAt = DateTime.UtcNow.AddHours(-1) }));
        Assert.False(LicenseValidator.IsLicenseValid(new LicenseModel { Status = "Revoked" }));
        Assert.False(LicenseValidator.IsLicenseValid(null!));
    }

    [Fact]
    public void KeyStore_DecodesSelfContainedToken()
    {
        Assert.True(LicenseKeyStore.TryLoadLicense("  st1" + Token(Signed()).Substring(3) + " ", out var license, out var source));
        Assert.Equal(("self-contained", "TESTE-LOCAL", LicensePlan.Monthly), (source, license!.Key, license.Plan));
        Assert.True(LicenseValidator.VerifyLicenseSignature(license, PublicPem()));

        Assert.False(LicenseKeyStore.TryLoadLicense("ST1-@@nao-base64@@", out license, out _));
        Assert.False(LicenseKeyStore.TryLoadLicense("CHAVE-QUE-NAO-EXISTE-" + Guid.NewGuid(), out license, out _));
        Assert.False(LicenseKeyStore.TryLoadLicense(" ", out license, out _));
    }

    [Fact]
    public void Account_PasswordIsStoredWithASlowSaltedHash()
    {
        using var saved = new SavedFile(SavedFile.AppData("account", "user.json"));
        new UserAccountService().SaveActivatedLicense(Signed(), "user", "senha");
        var account = new UserAccountService().Load()!;
        var sha256 = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("senha:" + account.Salt)));
        Assert.Equal(44, account.PasswordHash.Length);
        Assert.NotEqual(sha256, account.PasswordHash);
    }

    [Fact]
    public void Register_Refuses()
    {
        // Nothing is written on a refusal; these put things back should a refusal ever be lost.
        using var account = new SavedFile(SavedFile.AppData("account", "user.json"));
        using var activation = new SavedFile(SavedFile.AppData("license", "activation.bin"));
        using var keyFile = new SavedFile(LicenseKeyStore.GetLicensePath("TESTE-LOCAL"));
        var accounts = new UserAccountService();
        var pemPath = Path.Combine(LicenseKeyStore.PrimaryKeysDir, "public.pem");
        var token = Token(Signed());
        Assert.Equal("Informe usuario e senha.", accounts.Register(" ", "senha", token).Message);
        Assert.Equal("Informe usuario e senha.", accounts.Register("user", "", token).Message);
        Assert.Equal("Key nao encontrada ou invalida.", accounts.Register("user", "senha", "NAO-EXISTE-" + Guid.NewGuid()).Message);
        using (new SavedFile(pemPath, delete: true))
            Assert.StartsWith("Chave publica nao configurada", accounts.Register("user", "senha", token).Message);

        Directory.CreateDirectory(LicenseKeyStore.PrimaryKeysDir);
        using var saved = new SavedFile(pemPath);
        File.WriteAllText(pemPath, PublicPem());
        var tampered = Signed();
        tampered.DevicesAllowed = 5;
        Assert.Equal("Assinatura da licenca invalida.", accounts.Register("user", "senha", Token(tampered)).Message);
        Assert.Equal("Licenca invalida ou expirada.", accounts.Register("user", "senha", Token(Signed(l => l.Status = "Revoked"))).Message);
        Assert.Equal("Licenca ja vinculada ao limite de PCs permitido.",
            accounts.Register("user", "senha", Token(Signed(l => l.BoundDeviceIds = ["outro-pc"]))).Message);
    }
}
