/*
 * Holds one license record as it is serialized by the key store, by the activation storage and for
 * the signature check.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Optimizer.Licensing
{
    public class LicenseModel
    {
        public string Id { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public LicensePlan Plan { get; set; }
        public string Status { get; set; } = "Active";
        public string User { get; set; } = string.Empty;
        public int DevicesAllowed { get; set; } = 1;
        public List<string> BoundDeviceIds { get; set; } = new List<string>();
        public DateTime CreatedAt { get; set; }
        public DateTime? ActivatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string Signature { get; set; } = string.Empty;
        
        /// <summary>
        /// Kept out of JSON. A license with no ExpiresAt never expires, and ExpiresAt is compared
        /// with the current UTC time.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
    }
}
