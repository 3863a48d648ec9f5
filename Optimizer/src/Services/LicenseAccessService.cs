/*
 * Checks and activates licenses. HasValidActivation loads the activation saved for this device's
 * ID and checks it with LicenseValidator. ActivateAsync trims and screens the key, resolves the
 * validation endpoint, and posts the key with the machine name to that endpoint's activate path. A
 * successful JSON reply is turned into a LicenseModel with defaults for missing fields and
 * validated again. It is then saved both to LicenseStorage and through UserAccountService. Every
 * failure comes back as a LicenseActivationResult message instead of an exception.
 */
using System.Net.Http.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Optimizer.Licensing;

namespace Optimizer.Services;

public sealed record LicenseActivationResult(bool Succeeded, string Message, LicenseModel? License)
{
    public static LicenseActivationResult Ok(LicenseModel license, string message)
        => new(true, message, license);

    public static LicenseActivationResult Fail(string message)
        => new(false, message, null);
}

public sealed class LicenseAccessService
{
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Optimizer",
        "license");

    private static readonly string EndpointFile = Path.Combine(ConfigDir, "validation-url.txt");
    private const string DefaultValidationEndpoint = "https://keys.license-host.example";
    private static readonly TimeSpan OnlineTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Returns true only when an activation is stored for the current device ID and passes
    /// validation. Load errors are logged and reported through message.
    /// </summary>
    public bool HasValidActivation(out LicenseModel? license, out string message)
    {
        license = null;
        message = string.Empty;

        try
        {
            var savedLicense = LicenseStorage.LoadActivation(DeviceIdProvider.GetDeviceId());
            if (savedLicense is null)
            {
                message = "Ativacao nao encontrada.";
                return false;
            }

            if (!LicenseValidator.IsLicenseValid(savedLicense))
            {
                message = "Licenca expirada ou inativa.";
                return false;
            }

            license = savedLicense;
            return true;
        }
        catch (Exception ex)
        {
            Utils.Logger.Log(ex);
            message = "Falha ao ler ativacao local.";
            return false;
        }
    }

    public async Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
            return LicenseActivationResult.Fail("Informe a key.");

        // Keys with the "ST1-" prefix are rejected before any network call, whatever their case.
        if (key.StartsWith("ST1-", StringComparison.OrdinalIgnoreCase))
            return LicenseActivationResult.Fail("Key local/offline nao e mais aceita. Use a key online ST-PRO enviada pelo servidor.");

        var endpoint = GetValidationEndpoint();
        // GetValidationEndpoint only returns a blank value when the environment variable is unset
        // and the endpoint file holds nothing but whitespace or slashes. That case ends in the
        // "not configured" failure below.
        if (!string.IsNullOrWhiteSpace(endpoint))
            return await ActivateOnlineAsync(endpoint, key, cancellationToken);

        return LicenseActivationResult.Fail("Servidor de validacao online ainda nao configurado neste build.");
    }

    /// <summary>
    /// Precedence: the LANVOTO_LICENSE_API environment variable, then the saved endpoint file, then
    /// the built-in default. Trailing slashes are trimmed, so GetActivationUrl can append its path
    /// cleanly.
    /// </summary>
    public static string GetValidationEndpoint()
    {
        var env = Environment.GetEnvironmentVariable("LANVOTO_LICENSE_API");
        if (!string.IsNullOrWhiteSpace(env))
            return env.Trim().TrimEnd('/');

        try
        {
            if (File.Exists(EndpointFile))
                return File.ReadAllText(EndpointFile).Trim().TrimEnd('/');
        }
        catch (Exception ex) { Utils.Logger.Log(ex); }

        return DefaultValidationEndpoint;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites any saved endpoint. Unlike the reader, it does
    /// not catch I/O errors.
    /// </summary>
    public static void SaveValidationEndpoint(string url)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(EndpointFile, (url ?? string.Empty).Trim());
    }

    private static async Task<LicenseActivationResult> ActivateOnlineAsync(string endpoint, string key, CancellationToken cancellationToken)
    {
        try
        {
            // A new client per call with a 12 s timeout. A timeout arrives as
            // TaskCanceledException and maps to the "took too long" message.
            using var client = new HttpClient { Timeout = OnlineTimeout };
            var url = GetActivationUrl(endpoint);
            using var response = await client.PostAsJsonAsync(
                url,
                new OnlineActivateRequest(key, Environment.MachineName),
                cancellationToken);

            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // An error status still yields the server's "message" or "error" text when the
                // body is JSON, and a generic message otherwise.
                var message = ExtractMessage(text, "Key invalida ou servidor recusou a ativacao.");
                return LicenseActivationResult.Fail(message);
            }

            var payload = System.Text.Json.JsonSerializer.Deserialize<OnlineActivateResponse>(
                text,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A 2xx reply is still a failure unless its body parses and has ok set to true.
            if (payload is null || !payload.Ok)
                return LicenseActivationResult.Fail(payload?.Message ?? "Key invalida.");

            // The plan name is matched ignoring case. A missing or unknown plan defaults to Pro.
            var plan = Enum.TryParse<LicensePlan>(payload.Plan, true, out var parsedPlan)
                ? parsedPlan
                : LicensePlan.Pro;

            // Missing fields get defaults: a new GUID for the ID, the entered key, the current UTC
            // time for CreatedAt, "Active" status and at least 1 device. A DevicesAllowed of 0 or
            // less becomes 1.
            var license = new LicenseModel
            {
                Id = string.IsNullOrWhiteSpace(payload.Id) ? Guid.NewGuid().ToString("N") : payload.Id,
                Key = string.IsNullOrWhiteSpace(payload.Key) ? key : payload.Key,
                Plan = plan,
                CreatedAt = payload.CreatedAt == default ? DateTime.UtcNow : payload.CreatedAt,
                ActivatedAt = DateTime.UtcNow,
                ExpiresAt = payload.ExpiresAt,
                Status = string.IsNullOrWhiteSpace(payload.Status) ? "Active" : payload.Status,
                User = string.IsNullOrWhiteSpace(payload.User) ? "Cliente LanvoTo" : payload.User,
                DevicesAllowed = payload.DevicesAllowed <= 0 ? 1 : payload.DevicesAllowed,
                BoundDeviceIds = new List<string>(),
                Signature = payload.Signature ?? string.Empty
            };

            // The server's answer is checked locally before anything is saved, so an expired or
            // inactive reply is never stored.
            if (!LicenseValidator.IsLicenseValid(license))
                return LicenseActivationResult.Fail("Licenca expirada ou inativa.");

            SaveLocalActivation(license);
            return LicenseActivationResult.Ok(license, "Key validada online.");
        }
        catch (TaskCanceledException)
        {
            // Also catches cancellation through cancellationToken, which gets the same timeout
            // message.
            return LicenseActivationResult.Fail("Servidor de validacao demorou para responder.");
        }
        catch (Exception ex)
        {
            Utils.Logger.Log(ex);
            return LicenseActivationResult.Fail("Falha ao validar online: " + ex.Message);
        }
    }

    private static void SaveLocalActivation(LicenseModel license)
    {
        LicenseStorage.SaveActivation(license, DeviceIdProvider.GetDeviceId());
        new UserAccountService().SaveActivatedLicense(license);
    }

    /// <summary>
    /// Example: an endpoint ending in "/" gains "/api/activate". One that already ends in
    /// "/api/activate/" is only trimmed and keeps its path once.
    /// </summary>
    private static string GetActivationUrl(string endpoint)
    {
        endpoint = (endpoint ?? string.Empty).Trim().TrimEnd('/');
        return endpoint.EndsWith("/api/activate", StringComparison.OrdinalIgnoreCase)
            ? endpoint
            : endpoint + "/api/activate";
    }

    /// <summary>
    /// Prefers "message" over "error". Text that is not JSON, or a property that is not a string,
    /// throws inside the try and falls back. A JSON null value falls back too.
    /// </summary>
    private static string ExtractMessage(string text, string fallback)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("message", out var msg))
                return msg.GetString() ?? fallback;
            if (doc.RootElement.TryGetProperty("error", out var err))
                return err.GetString() ?? fallback;
        }
        catch { }

        return fallback;
    }

    /// <summary>
    /// Sent through PostAsJsonAsync's web defaults, so the JSON property names are camelCase: key
    /// and machineName.
    /// </summary>
    private sealed record OnlineActivateRequest(string Key, string MachineName);

    private sealed class OnlineActivateResponse
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public string? Id { get; set; }
        public string? Key { get; set; }
        public string? User { get; set; }
        public string? Plan { get; set; }
        public string? Status { get; set; }
        public string? Signature { get; set; }
        /// <summary>
        /// Not nullable, so a missing createdAt stays default(DateTime) and is replaced with the
        /// current UTC time.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public int DevicesAllowed { get; set; }
    }
}
