// Stands in for the licence server the app's LicenseApiClient talks to. It always refuses: every
// request gets a 4xx status and {"error":"<code>"}, so no trial, key or token is ever granted.
// Start: dotnet LicenseServer.dll --urls http://127.0.0.1:<port>
var app = WebApplication.CreateBuilder(args).Build();

app.Run(async context =>
{
    var headers = context.Request.Headers;
    // The app signs every request; one without the signature headers is refused with its own code.
    var (status, code) = !headers.ContainsKey("X-Timestamp") || !headers.ContainsKey("X-Signature")
        ? (401, "missing_signature")
        : context.Request.Path.Value switch
        {
            "/api/trial/start" => (403, "trial_unavailable"),
            "/api/license/validate" => (401, "invalid_token"),
            "/api/license/activate" or "/api/license/account-info" or "/api/license/devices"
                or "/api/license/deactivate-device" => (403, "invalid_key"),
            _ => (404, "not_found"),
        };
    context.Response.StatusCode = status;
    await context.Response.WriteAsJsonAsync(new { error = code });
});

app.Run();
