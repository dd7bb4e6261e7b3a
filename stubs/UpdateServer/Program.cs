// Stand-in for the update server: serves the latest-version document for one installer file and
// that file, over https, so UpdateService's check and download can run on this machine.
// Start: --version 9.9.9 --file setup.exe --cert cert.pem --key key.pem --urls https://localhost:PORT
// Optional: --changelog "text", and --sha256 HEX to announce a hash other than the file's.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var certificate = X509Certificate2.CreateFromPemFile(config["cert"]!, config["key"]!);
builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
var app = builder.Build();

var file = Path.GetFullPath(config["file"]!);
var fileName = Path.GetFileName(file);
var sha256 = config["sha256"] ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

// The download URL names the host the client asked, so it matches the certificate it trusts.
app.MapGet("/api/app/latest-version", (HttpRequest request) => new
{
    version = config["version"],
    download_url = $"https://{request.Host}/download/{Uri.EscapeDataString(fileName)}",
    sha256,
    changelog = config["changelog"] ?? "",
});
app.MapGet("/download/{name}", (string name) =>
    name == fileName ? Results.File(file, "application/octet-stream") : Results.NotFound());

app.Run();
