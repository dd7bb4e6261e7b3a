namespace App.Core.Licensing;

/// <summary>
/// Either the server's data or an error code (the server's own code, parse_error,
/// request_failed or network_error) with the raw detail kept for diagnostics.
/// </summary>
public class LicenseApiResult<T>
{
    public bool Success { get; private init; }
    public T? Data { get; private init; }
    public string? ErrorCode { get; private init; }
    public string? ErrorDetail { get; private init; }

    public static LicenseApiResult<T> Ok(T data) => new() { Success = true, Data = data };

    public static LicenseApiResult<T> Failure(string errorCode, string detail) =>
        new() { ErrorCode = errorCode, ErrorDetail = detail };
}
