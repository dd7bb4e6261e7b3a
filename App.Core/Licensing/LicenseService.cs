using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace App.Core.Licensing;

/// <summary>
/// The last successful account-info answer and when it came, so the account screen can fill at
/// once and stay filled while offline.
/// </summary>
public class CachedAccountInfo
{
    public AccountInfoResponse Data { get; set; } = new();
    public DateTime CachedAtUtc { get; set; }
}

/// <summary>
/// The licence file's content: only what a successful server answer handed over.
/// </summary>
internal class LicenseState
{
    public string? LicenseKey { get; set; }
    public string? Token { get; set; }
    public CachedAccountInfo? AccountInfo { get; set; }
}

/// <summary>
/// Trial, activation, the launch check and account info over <see cref="LicenseApiClient"/>. The
/// key, token and account cache sit in one file beside the settings file; they are written only
/// after the server grants them, so nothing local can mark this machine licensed.
/// </summary>
public class LicenseService
{
    private readonly LicenseApiClient _client = new();
    private readonly string _stateFilePath;

    /// <summary>
    /// Built from values that stay the same across launches on this machine and account, so the
    /// server sees the same device each time.
    /// </summary>
    private static readonly string Fingerprint = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes($"{Environment.MachineName}\n{Environment.UserName}"))).ToLowerInvariant();

    public LicenseService()
    {
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NTClass");
        Directory.CreateDirectory(appDir);
        _stateFilePath = Path.Combine(appDir, "license.json");
    }

    /// <summary>
    /// The launch gate: licensed only when the server accepts the stored token for this machine;
    /// with no token, or no answer, it is not.
    /// </summary>
    public async Task<bool> IsLicensedAsync()
    {
        var token = Load().Token;
        if (string.IsNullOrEmpty(token)) return false;
        var result = await _client.ValidateAsync(token, Fingerprint).ConfigureAwait(false);
        return result.Success && result.Data is { Valid: true };
    }

    /// <summary>
    /// A trial holds a token but no key, so a key left from before is dropped with its cache.
    /// </summary>
    public async Task<(bool Success, string? Error)> StartTrialAsync()
    {
        var result = await _client.StartTrialAsync(Fingerprint).ConfigureAwait(false);
        if (!result.Success || result.Data is null) return (false, MessageFor(result.ErrorCode));
        Save(new LicenseState { Token = result.Data.Token });
        return (true, null);
    }

    public async Task<(bool Success, string? Error)> ActivateAsync(string licenseKey)
    {
        var result = await _client.ActivateAsync(licenseKey, Fingerprint, Environment.MachineName).ConfigureAwait(false);
        if (!result.Success || result.Data is null) return (false, MessageFor(result.ErrorCode));
        Save(new LicenseState { LicenseKey = licenseKey, Token = result.Data.Token });
        return (true, null);
    }

    public CachedAccountInfo? GetCachedAccountInfo() => Load().AccountInfo;

    /// <summary>
    /// Null when no key is stored (a trial has no account); a successful answer becomes the cache.
    /// </summary>
    public async Task<LicenseApiResult<AccountInfoResponse>?> GetAccountInfoAsync()
    {
        var state = Load();
        if (string.IsNullOrEmpty(state.LicenseKey)) return null;
        var result = await _client.GetAccountInfoAsync(state.LicenseKey).ConfigureAwait(false);
        if (result.Success && result.Data is not null)
        {
            state.AccountInfo = new CachedAccountInfo { Data = result.Data, CachedAtUtc = DateTime.UtcNow };
            Save(state);
        }
        return result;
    }

    private static string MessageFor(string? errorCode) => errorCode switch
    {
        "network_error" => "Could not reach the license server. Please check your internet connection and try again.",
        "trial_unavailable" => "A free trial is not available on this computer. Please enter a license key.",
        "invalid_key" => "This license key is not valid. Please check it and try again.",
        "missing_signature" => "The license server refused the request. Please update the app and try again.",
        _ => "Something went wrong with the license server. Please try again later.",
    };

    /// <summary>
    /// A missing or unreadable file reads as empty: nothing stored, so not licensed.
    /// </summary>
    private LicenseState Load()
    {
        if (!File.Exists(_stateFilePath)) return new LicenseState();
        try
        {
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_stateFilePath)) ?? new LicenseState();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new LicenseState();
        }
    }

    private void Save(LicenseState state)
    {
        try
        {
            File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fail quiet as the settings file does: the grant still holds for this session and the
            // next launch asks again.
        }
    }
}
