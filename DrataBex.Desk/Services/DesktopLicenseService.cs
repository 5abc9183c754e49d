/*
 * Talks to the licence service over HTTP and keeps this machine's activation in a JSON file,
 * holding the current access token and licence status in memory. ActivateAsync creates the
 * activation file and a first token. GetTokenAsync serves a cached token or exchanges the stored
 * activation for a new one, RefreshAsync forces that exchange, and DeactivateAsync releases the
 * seat and deletes the file. Every successful exchange goes through Accept, the only place that
 * sets the token, its expiry and Status. CanRead, CanWrite and HasFeature read only Status, so
 * they stay false until a token has been obtained in this process.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DrataBex.Contracts.Licensing;

namespace DrataBex.Desk.Services;

/// <summary>
/// The desk program's licence client. An activation is kept machine-wide, so every Windows user of
/// the machine shares it; its access token is kept until a minute before it expires and then
/// refreshed with the activation's installation secret.
/// </summary>
internal sealed class DesktopLicenseService : IDisposable
{
    /// <summary>
    /// Licence requests, answers and the activation file are serialized with the same options as
    /// the other API calls.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = DrataBexApiClient.JsonOptions;
    private readonly HttpClient _httpClient;
    private readonly Uri _serviceUrl;
    private readonly string _activationPath;
    /// <summary>
    /// Lets only one caller at a time check or renew the token. Concurrent callers after expiry
    /// therefore cause a single refresh, and the others then find the new token.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _accessToken;
    private DateTime _expiresAtUtc;

    public static string DefaultActivationPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ELVARIA", "IAR.Desktop", "license.json");

    /// <summary>
    /// Reads the service address from the saved settings each time an instance is made. The
    /// HttpClient created here is disposed by this instance.
    /// </summary>
    public DesktopLicenseService()
        : this(new Uri(AppSettings.Load().LicenseServiceUrl), new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, DefaultActivationPath)
    {
    }

    /// <summary>
    /// Tests hand in their own transport and activation file here; the program never does.
    /// </summary>
    internal DesktopLicenseService(Uri serviceUrl, HttpClient testTransport, string activationPath)
    {
        _serviceUrl = serviceUrl;
        _httpClient = testTransport;
        _activationPath = activationPath;
    }

    public LicenseStatusDto? Status { get; private set; }

    /// <summary>
    /// True as soon as the file exists, even before any token or Status has been fetched.
    /// </summary>
    public bool IsActivated => File.Exists(_activationPath);

    public bool CanRead => Status is { CanOperate: true };

    /// <summary>
    /// CanRead already requires a non-null Status, so this null-forgiving read never meets null.
    /// </summary>
    public bool CanWrite => CanRead && !Status!.ReadOnly;

    /// <summary>
    /// Feature codes compare case-insensitively, and only entitlements marked enabled count.
    /// </summary>
    public bool HasFeature(string feature) =>
        CanRead && Status!.Entitlements.Any(e => e.IsEnabled && string.Equals(e.FeatureCode, feature, StringComparison.OrdinalIgnoreCase));

    public async Task<string> GetTokenAsync(CancellationToken cancellationToken = default)
    {
        await _tokenLock.WaitAsync(cancellationToken);
        try
        {
            // The token is reused until one minute before it expires: a token expiring at 10:00
            // UTC is renewed by any call from 09:59 on.
            if (_accessToken is not null && _expiresAtUtc > DateTime.UtcNow.AddMinutes(1))
            {
                return _accessToken;
            }

            // A missing activation file throws with guidance text and does not call the service.
            var activation = ReadActivation()
                ?? throw new InvalidOperationException("DrataBex Desk is not activated. Activate your license in Settings > License.");
            // The refresh proves this installation with the stored id and secret; Accept then
            // replaces the token, expiry and Status together.
            Accept(await PostAsync<LicenseAuthenticationDto>("/api/licenses/refresh",
                new LicenseRefreshRequest(activation.ActivationId, activation.InstallationId, activation.InstallationSecret, Version), cancellationToken));
            // Accept has just set the token from the answer, hence the null-forgiving read.
            return _accessToken!;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// The licence key is sent once and not kept; the activation keeps this installation's id and
    /// secret for later refreshes.
    /// </summary>
    public async Task<LicenseStatusDto> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new InvalidOperationException("Enter the license key.");
        // Reuses the installation id of an earlier activation on this machine; otherwise a new
        // 32-hex-digit id is made.
        var installationId = ReadActivation()?.InstallationId ?? Guid.NewGuid().ToString("N");
        // Each activation gets a new secret: 32 random bytes as 64 hex characters, sent to the
        // service and stored in the activation file.
        var secret = Convert.ToHexString(RandomBytes(32));
        var result = await PostAsync<LicenseAuthenticationDto>("/api/licenses/activate",
            new LicenseActivationRequest(licenseKey.Trim(), installationId, Environment.MachineName, Version, secret), cancellationToken);
        // The file is written only after the service accepts, so a refused key leaves any earlier
        // activation file untouched.
        Directory.CreateDirectory(Path.GetDirectoryName(_activationPath)!);
        File.WriteAllText(_activationPath, JsonSerializer.Serialize(new Activation(result.License.ActivationId, installationId, secret), JsonOptions));
        Accept(result);
        return result.License;
    }

    public async Task<LicenseStatusDto> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the cached token makes GetTokenAsync skip its cache and call the refresh route.
        _accessToken = null;
        await GetTokenAsync(cancellationToken);
        // Status was set by Accept inside GetTokenAsync, or that call threw.
        return Status!;
    }

    /// <summary>
    /// Frees this machine's installation seat, then forgets the activation.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var activation = ReadActivation() ?? throw new InvalidOperationException("DrataBex Desk is not activated.");
        // The file is deleted only after the service answers with success; a refusal throws and
        // keeps the activation.
        await PostAsync<object>("/api/licenses/deactivate",
            new LicenseDeactivationRequest(activation.ActivationId, activation.InstallationId, activation.InstallationSecret), cancellationToken);
        File.Delete(_activationPath);
        _accessToken = null;
        Status = null;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
        _tokenLock.Dispose();
    }

    /// <summary>
    /// This assembly version is sent with every activation and refresh.
    /// </summary>
    private static string Version => typeof(DesktopLicenseService).Assembly.GetName().Version!.ToString();

    private void Accept(LicenseAuthenticationDto result)
    {
        _accessToken = result.AccessToken;
        _expiresAtUtc = result.ExpiresAtUtc;
        Status = result.License;
    }

    private Activation? ReadActivation() =>
        File.Exists(_activationPath) ? JsonSerializer.Deserialize<Activation>(File.ReadAllText(_activationPath), JsonOptions) : null;

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(new Uri(_serviceUrl, path), body, JsonOptions, cancellationToken);
        // The body is read before the status check so that an error answer's message can be shown
        // to the user.
        var payload = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // ServiceMessage supplies a message from the error body when it has one; otherwise the
            // status code is shown, e.g. "(403)".
            throw new InvalidOperationException(DrataBexApiClient.ServiceMessage(payload) ?? $"The license service refused the request ({(int)response.StatusCode}).");
        }

        // An empty success body gives default(T), which DeactivateAsync depends on; a body that
        // deserializes to null throws instead.
        return string.IsNullOrWhiteSpace(payload)
            ? default!
            : JsonSerializer.Deserialize<T>(payload, JsonOptions) ?? throw new InvalidOperationException("The license service returned no answer.");
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        // The bytes come from the platform's cryptographic random generator.
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// The shape of the activation file; the licence key is not part of it.
    /// </summary>
    private sealed record Activation(long ActivationId, string InstallationId, string InstallationSecret);
}
