using System.Text.Json.Serialization;

namespace App.Core.Licensing;

/// <summary>
/// Wire DTOs for POS-Printer-Server's /api/trial/* + /api/license/* endpoints.
/// Snake-case JSON property names via [JsonPropertyName] (C# props are
/// PascalCase, server uses snake_case).
/// </summary>

public record TrialStartRequest(
    [property: JsonPropertyName("fingerprint")] string Fingerprint);

/// <summary>
/// Property names must match the server's snake_case keys exactly; the signed JSON uses these
/// names, so renaming one changes both the body and its signature.
/// </summary>
public record ActivateRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("device_name")] string DeviceName);

public record AccountInfoRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey);

/// <summary>
/// The token here is the value obtained from activation, sent together with the device fingerprint.
/// </summary>
public record ValidateRequest(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("fingerprint")] string Fingerprint);

public record DevicesRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey);
