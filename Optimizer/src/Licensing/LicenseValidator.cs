/*
 * Checks a license in two separate ways: VerifyLicenseSignature tests its RSA signature against a
 * PEM public key, and IsLicenseValid checks only status and expiry. Neither calls the other, so a
 * caller that needs both checks must run both.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optimizer.Utils;

namespace Optimizer.Licensing
{
    public static class LicenseValidator
    {
        public static bool VerifyLicenseSignature(LicenseModel license, string publicKeyPem)
        {
            try
            {
                // Create a copy for hashing without the signature
                var dataToVerify = new LicenseModel
                {
                    Id = license.Id,
                    Key = license.Key,
                    Plan = license.Plan,
                    CreatedAt = license.CreatedAt,
                    ActivatedAt = null,
                    ExpiresAt = license.ExpiresAt,
                    Status = license.Status,
                    User = license.User,
                    DevicesAllowed = license.DevicesAllowed,
                    BoundDeviceIds = new System.Collections.Generic.List<string>(),
                    Signature = string.Empty
                };

                // The signed bytes are the default System.Text.Json output of this copy, so
                // property order, naming and serializer options must match whatever produced the
                // signature. ActivatedAt, BoundDeviceIds and Signature are blanked, so activation
                // data does not change the verified bytes.
                var canonicalJson = JsonSerializer.Serialize(dataToVerify);
                var canonicalBytes = Encoding.UTF8.GetBytes(canonicalJson);

                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(publicKeyPem.ToCharArray());
                    var signatureBytes = Convert.FromBase64String(license.Signature);
                    return rsa.VerifyData(canonicalBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return false;
            }
        }

        public static bool IsLicenseValid(LicenseModel license)
        {
            if (license == null) return false;
            // The comparison is exact and case-sensitive; only "Active" passes.
            if (license.Status != "Active") return false;
            if (license.IsExpired) return false;
            
            return true;
        }
    }
}
