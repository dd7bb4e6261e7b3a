using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace App.Core.Update;

/// <summary>
/// Shape of the server's latest-version JSON; every field defaults to empty so a missing key never
/// yields null.
/// </summary>
public class LatestVersionResponse
{
    [JsonPropertyName("version")]      public string Version { get; set; } = "";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("sha256")]       public string Sha256 { get; set; } = "";
    [JsonPropertyName("changelog")]    public string Changelog { get; set; } = "";
}

/// <summary>
/// Outcome of an update attempted on a previous launch, reported once the
/// app comes back up.
/// </summary>
public class UpdateOutcomeReport
{
    public required bool Succeeded { get; init; }
    public required string AttemptedVersion { get; init; }
}

/// <summary>
/// Holds at most one verified pending installer per instance; the pending state is set only after
/// the hash check passes.
/// </summary>
public class UpdateService
{
    // The version check uses a short timeout; the installer download gets a long one.
    private static readonly HttpClient VersionCheckHttp = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://updates.example"),
        Timeout = TimeSpan.FromSeconds(8),
    };
    /// <summary>
    /// No BaseAddress here, because the download URL comes from the server response as an absolute
    /// https URL.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// Both installers and the pending marker live in one folder under the user's temp path.
    /// </summary>
    private readonly string _downloadFolder =
        Path.Combine(Path.GetTempPath(), "NTClass-Update");
    private readonly string _pendingMarkerPath;
    private string? _installerPath;
    private string? _pendingSha256;

    public UpdateService()
    {
        _pendingMarkerPath = Path.Combine(_downloadFolder, "pending-version.txt");
    }

    public bool IsUpdateReady { get; private set; }
    public string? PendingVersion { get; private set; }
    public string? PendingChangelog { get; private set; }

    public async Task CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var latest = await FetchLatestVersionAsync(ct).ConfigureAwait(false);
            // A version that is empty, holds anything but digits and dots, or is not newer than
            // 1.2.3 ends the check with nothing pending.
            if (latest is null
                || string.IsNullOrWhiteSpace(latest.Version)
                || !IsWellFormedVersion(latest.Version)
                || !IsNewerThanCurrent(latest.Version))
                return;

            // Only an absolute https download_url is accepted.
            if (!Uri.TryCreate(latest.DownloadUrl, UriKind.Absolute, out var downloadUri)
                || downloadUri.Scheme != Uri.UriSchemeHttps)
                return;

            Directory.CreateDirectory(_downloadFolder);
            // The version is part of the file name, so the digits-and-dots check above keeps it a
            // plain file name.
            var installerPath = Path.Combine(_downloadFolder, $"NTClass-Setup-{latest.Version}.exe");
            // A file left by an earlier launch is reused when its hash still matches, which skips
            // the download.
            if (!File.Exists(installerPath) || !VerifySha256(installerPath, latest.Sha256))
            {
                await DownloadAndVerifyAsync(latest, installerPath, ct).ConfigureAwait(false);
                // A failed download returns without throwing, so the file is checked again before
                // anything is marked ready.
                if (!File.Exists(installerPath) || !VerifySha256(installerPath, latest.Sha256))
                    return;
            }

            // These are set last so that IsUpdateReady is never true while the other fields are
            // only partly filled.
            _installerPath = installerPath;
            _pendingSha256 = latest.Sha256;
            PendingVersion = latest.Version;
            PendingChangelog = latest.Changelog;
            IsUpdateReady = true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException
               or System.Text.Json.JsonException or IOException
               or UnauthorizedAccessException)
        {
            // Fails quiet: a launch-time update check must never delay or break startup.
        }
    }

    /// <remarks>
    /// Returns the concrete outcome of launching the installer, never a <c>bool</c>.
    /// The installer is started with <c>/VERYSILENT /SUPPRESSMSGBOXES /NORESTART</c>
    /// and is not waited on.
    /// </remarks>
    public async Task<ApplyUpdateOutcome> ApplyUpdateAsync(CancellationToken ct = default)
    {
        // The installer is only launched after CheckForUpdateAsync has marked an update ready.
        if (!IsUpdateReady || _installerPath is null || PendingVersion is null)
            return ApplyUpdateOutcome.Failed;

        // Re-fetch right before acting: a differing version means the pending payload is stale.
        // A null response means a network failure, and the pending payload stays valid.
        var currentLatest = await FetchLatestVersionAsync(ct).ConfigureAwait(false);
        // For example, pending 1.3.0 while the server now reports 1.3.1 gives Stale, and a later
        // check can fetch 1.3.1.
        if (currentLatest is not null && currentLatest.Version != PendingVersion)
        {
            IsUpdateReady = false;
            return ApplyUpdateOutcome.Stale;
        }

        // The hash is checked again, because the file on disk may have changed since the download.
        if (!File.Exists(_installerPath) || !VerifySha256(_installerPath, _pendingSha256 ?? ""))
        {
            IsUpdateReady = false;
            return ApplyUpdateOutcome.Failed;
        }

        try
        {
            Directory.CreateDirectory(_downloadFolder);
            // The marker is written before the launch, because the installer may replace the
            // running app before it can write anything.
            File.WriteAllText(_pendingMarkerPath, PendingVersion);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _installerPath,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true,
            });
            // Applied only means the process was started; whether the install worked is learned
            // from the marker on the next launch.
            return ApplyUpdateOutcome.Applied;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or IOException or UnauthorizedAccessException)
        {
            // A failed launch must not be reported as an attempted update on the next
            // launch: the installer never actually ran.
            TryDeletePendingMarker();
            return ApplyUpdateOutcome.Failed;
        }
    }

    private static async Task<LatestVersionResponse?> FetchLatestVersionAsync(CancellationToken ct)
    {
        try
        {
            // The path starts with a slash, so it resolves against the BaseAddress root.
            using var response = await VersionCheckHttp.GetAsync("/api/app/latest-version", ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A body of JSON null deserializes to null, which callers already treat like a failed
            // fetch.
            return System.Text.Json.JsonSerializer.Deserialize<LatestVersionResponse>(json);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the pending marker left by a previous update attempt, deletes it,
    /// and reports whether the running version is the one that was attempted.
    /// </summary>
    public UpdateOutcomeReport? ResolvePendingUpdateAttempt()
    {
        try
        {
            if (!File.Exists(_pendingMarkerPath))
                return null;

            var attemptedVersion = File.ReadAllText(_pendingMarkerPath).Trim();

            // Delete before any early return below: an empty or garbage marker
            // must not be re-read on every launch.
            TryDeletePendingMarker();

            if (string.IsNullOrEmpty(attemptedVersion))
                return null;

            // Must stay equal to the version in IsNewerThanCurrent, or a successful update would
            // be reported as failed.
            const string currentVersion = "1.2.3";
            return new UpdateOutcomeReport
            {
                Succeeded = currentVersion == attemptedVersion,
                AttemptedVersion = attemptedVersion,
            };
        }
        catch (IOException)
        {
            return null; // unreadable marker — fail quiet, never block launching itself over it.
        }
    }

    private void TryDeletePendingMarker()
    {
        try
        {
            if (File.Exists(_pendingMarkerPath))
                File.Delete(_pendingMarkerPath);
        }
        catch (IOException)
        {
            // best-effort.
        }
    }

    private static async Task DownloadAndVerifyAsync(LatestVersionResponse latest, string finalPath, CancellationToken ct)
    {
        // Bytes are written to a .part file first, so a partial download never sits at the final
        // path.
        var tempPath = finalPath + ".part";
        try
        {
            using var response = await DownloadHttp.GetAsync(
                latest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return;

            // The streams are closed at the end of this block, before hashing and moving, so the
            // file is complete and unlocked.
            await using (var fileStream = File.Create(tempPath))
            await using (var httpStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await httpStream.CopyToAsync(fileStream, ct).ConfigureAwait(false);

            if (VerifySha256(tempPath, latest.Sha256))
                File.Move(tempPath, finalPath, overwrite: true);
            // an unverified download never replaces the final file.
        }
        finally
        {
            // Runs on every path, including cancellation, so no .part file is left behind.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static bool VerifySha256(string filePath, string expectedHex)
    {
        var expected = expectedHex.Trim();
        if (!IsWellFormedHex(expected))
            return false; // a malformed hash is never treated as verified.

        try
        {
            using var stream = File.OpenRead(filePath);
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(stream);
            // Convert.ToHexString returns uppercase, so the comparison ignores case for lowercase
            // hashes from the server.
            return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// 64 hex digits are exactly the 32 bytes of a SHA-256 hash.
    /// </summary>
    private static bool IsWellFormedHex(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static bool IsNewerThanCurrent(string serverVersion)
    {
        // Version.TryParse needs two to four numeric parts, so a value such as "1" or "1..2"
        // counts as not newer.
        if (!Version.TryParse(serverVersion, out var server) || !Version.TryParse("1.2.3", out var current))
            return false;
        return server > current;
    }

    /// <summary>
    /// The 32-character limit keeps the file name short; Version.TryParse later rejects empty
    /// parts.
    /// </summary>
    private static bool IsWellFormedVersion(string value)
        => value.Length <= 32 && value.All(c => char.IsAsciiDigit(c) || c == '.');
}
