using System.Security.Cryptography;
using System.Text;

namespace App.Core.Licensing;

/// <summary>
/// Signs each licence request so the server can tell it came from the app and is fresh. The
/// shared secret is not part of the source: it comes from the LICENSE_SIGNING_SECRET setting,
/// and without it the signature is made with an empty key, which the server refuses.
/// </summary>
public static class HmacRequestSigner
{
    public static (string Timestamp, string Signature) Sign(string method, string path, string body)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        var secret = Environment.GetEnvironmentVariable("LICENSE_SIGNING_SECRET") ?? "";
        var signed = $"{method}\n{path}\n{timestamp}\n{body}";
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(signed));
        return (timestamp, Convert.ToHexString(hash).ToLowerInvariant());
    }
}
