/*
 * Sends licensing and trial calls to a remote server as signed JSON POSTs and wraps each outcome
 * in a LicenseApiResult. Every public method only builds a request record and hands it, with a
 * fixed path, to PostAsync. PostAsync serializes, signs, sends, and turns the reply into Ok with
 * the parsed body or Failure with an error code and raw text. One static HttpClient is shared by
 * all calls and instances, so the class keeps no per-instance state.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace App.Core.Licensing;

/// <summary>
/// Talks to POS-Printer-Server's /api/trial/* and /api/license/* endpoints.
/// Failures never throw to the caller: network, timeout and parse problems
/// come back as a failed result carrying an error code.
///
/// HMAC signing is applied transparently to every request — the caller
/// passes a request object, the client serializes and signs it before sending.
/// </summary>
public class LicenseApiClient
{
    /// <summary>
    /// Set up once when the class initializes: LICENSE_SERVER_URL overrides the fallback base
    /// address, and the relative paths below resolve against it. Hitting the 8-second timeout
    /// raises a TaskCanceledException, which PostAsync reports as network_error.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("LICENSE_SERVER_URL") ?? "https://license-server.example"),
        Timeout = TimeSpan.FromSeconds(8),
    };

    public Task<LicenseApiResult<TrialStartResponse>> StartTrialAsync(
        string fingerprint, CancellationToken ct = default)
        => PostAsync<TrialStartRequest, TrialStartResponse>(
            "/api/trial/start",
            new TrialStartRequest(fingerprint),
            ct);

    public Task<LicenseApiResult<ActivateResponse>> ActivateAsync(
        string licenseKey, string fingerprint, string deviceName,
        CancellationToken ct = default)
        => PostAsync<ActivateRequest, ActivateResponse>(
            "/api/license/activate",
            new ActivateRequest(licenseKey, fingerprint, deviceName),
            ct);

    /// <summary>
    /// Validation sends the stored token from an earlier trial or activation, not the licence key,
    /// together with this machine's fingerprint.
    /// </summary>
    public Task<LicenseApiResult<ValidateResponse>> ValidateAsync(
        string token, string fingerprint, CancellationToken ct = default)
        => PostAsync<ValidateRequest, ValidateResponse>(
            "/api/license/validate",
            new ValidateRequest(token, fingerprint),
            ct);

    public Task<LicenseApiResult<DevicesResponse>> GetDevicesAsync(
        string licenseKey, CancellationToken ct = default)
        => PostAsync<DevicesRequest, DevicesResponse>(
            "/api/license/devices",
            new DevicesRequest(licenseKey),
            ct);

    public Task<LicenseApiResult<DeactivateDeviceResponse>> DeactivateDeviceAsync(
        string licenseKey, string fingerprintToRemove, CancellationToken ct = default)
        => PostAsync<DeactivateDeviceRequest, DeactivateDeviceResponse>(
            "/api/license/deactivate-device",
            new DeactivateDeviceRequest(licenseKey, fingerprintToRemove),
            ct);

    public Task<LicenseApiResult<AccountInfoResponse>> GetAccountInfoAsync(
        string licenseKey, CancellationToken ct = default)
        => PostAsync<AccountInfoRequest, AccountInfoResponse>(
            "/api/license/account-info",
            new AccountInfoRequest(licenseKey),
            ct);

    private static async Task<LicenseApiResult<TResponse>> PostAsync<TRequest, TResponse>(
        string path,
        TRequest requestBody,
        CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(requestBody);
        // The signature is computed over the method, the path and this same json string, which is
        // then sent unchanged as the body.
        var (ts, signature) = HmacRequestSigner.Sign("POST", path, json);
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // Timestamp and signature travel as headers, so the JSON payload itself carries no signing
        // fields.
        request.Headers.Add("X-Timestamp", ts);
        request.Headers.Add("X-Signature", signature);

        try
        {
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // A body of literal null deserializes to null and becomes parse_error. Malformed
                // JSON throws JsonException instead and lands in the catch below as network_error.
                var parsed = JsonSerializer.Deserialize<TResponse>(body);
                return parsed is null
                    ? LicenseApiResult<TResponse>.Failure("parse_error", body)
                    : LicenseApiResult<TResponse>.Ok(parsed);
            }

            // Server returns { "error": "..." } for 4xx/5xx — extract code.
            var code = TryExtractErrorCode(body) ?? "request_failed";
            // For example, a 4xx body of {"error":"x"} yields code x, while an empty, non-JSON or
            // error-less body yields request_failed. The raw body is kept as detail either way.
            return LicenseApiResult<TResponse>.Failure(code, body);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Cancellation through ct also ends here as network_error, with the exception message
            // as detail.
            return LicenseApiResult<TResponse>.Failure("network_error", ex.Message);
        }
    }

    /// <summary>
    /// Returns null for unparsable JSON or a root object without an error property, so the caller
    /// falls back to request_failed.
    /// </summary>
    private static string? TryExtractErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var prop)
                ? prop.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
