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

public record DeactivateDeviceRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("fingerprint")] string FingerprintToRemove);

/// <summary>
/// A trial is granted as a token, validated at launch like an activated licence's.
/// </summary>
public class TrialStartResponse
{
    [JsonPropertyName("token")] public string Token { get; set; } = "";
}

/// <summary>
/// The token is what <see cref="ValidateRequest"/> sends back on later launches.
/// </summary>
public class ActivateResponse
{
    [JsonPropertyName("token")] public string Token { get; set; } = "";
}

public class ValidateResponse
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
}

public class DevicesResponse
{
    [JsonPropertyName("devices")] public List<AccountDevice> Devices { get; set; } = new();
}

public class DeactivateDeviceResponse
{
}

/// <summary>
/// Dates stay strings: the account screen parses them itself and shows nothing for bad ones.
/// </summary>
public class AccountInfoResponse
{
    [JsonPropertyName("customer_name")] public string CustomerName { get; set; } = "";
    [JsonPropertyName("customer_email")] public string CustomerEmail { get; set; } = "";
    [JsonPropertyName("customer_phone_masked")] public string? CustomerPhoneMasked { get; set; }
    [JsonPropertyName("plan_type")] public string PlanType { get; set; } = "";
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("has_ai_addon")] public bool HasAiAddon { get; set; }
    [JsonPropertyName("ai_addon_expires_at")] public string? AiAddonExpiresAt { get; set; }
    [JsonPropertyName("devices")] public List<AccountDevice> Devices { get; set; } = new();
}

public class AccountDevice
{
    [JsonPropertyName("device_name")] public string? DeviceName { get; set; }
    [JsonPropertyName("fingerprint_suffix")] public string FingerprintSuffix { get; set; } = "";
    [JsonPropertyName("activated_at")] public string? ActivatedAt { get; set; }
    [JsonPropertyName("last_seen_at")] public string? LastSeenAt { get; set; }
}
