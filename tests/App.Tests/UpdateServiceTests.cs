using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using App.Core.Update;

namespace App.Tests;

/// <summary>
/// Runs UpdateService against the update stand-in (stubs/UpdateServer). The version check's base
/// address is read once per process, so run-tests.sh picks one port (UPDATE_SERVER_URL) and each
/// test starts the stand-in there with what it needs; the tests of this class run one at a time.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly UpdateService _service = new();
    private readonly string _downloadFolder;
    private readonly string _work = Directory.CreateTempSubdirectory("update-test").FullName;
    private Process? _stub;

    public UpdateServiceTests()
    {
        // The folder is private to the service; the tests read it to start clean and look inside.
        _downloadFolder = PrivateField("_downloadFolder");
        if (Directory.Exists(_downloadFolder))
            Directory.Delete(_downloadFolder, recursive: true);
    }

    public void Dispose()
    {
        if (_stub is not null)
        {
            _stub.Kill(entireProcessTree: true);
            _stub.WaitForExit();
            _stub.Dispose();
        }
        Directory.Delete(_work, recursive: true);
    }

    [Fact]
    public async Task NewerVersionIsDownloadedVerifiedAndReady()
    {
        var installer = await StartStubAsync("9.9.9", changelog: "Faster import");

        await _service.CheckForUpdateAsync();

        Assert.True(_service.IsUpdateReady);
        Assert.Equal("9.9.9", _service.PendingVersion);
        Assert.Equal("Faster import", _service.PendingChangelog);
        var downloaded = Assert.Single(Directory.GetFiles(_downloadFolder));
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(downloaded));
    }

    [Fact]
    public async Task VersionNotNewerThanRunningLeavesNothingPending()
    {
        await StartStubAsync("1.2.3");

        await _service.CheckForUpdateAsync();

        Assert.False(_service.IsUpdateReady);
        Assert.Null(_service.PendingVersion);
    }

    [Fact]
    public async Task WrongSha256LeavesNothingReadyAndNoInstaller()
    {
        await StartStubAsync("9.9.9", sha256: new string('0', 64));

        await _service.CheckForUpdateAsync();

        Assert.False(_service.IsUpdateReady);
        Assert.Empty(Directory.GetFiles(_downloadFolder));
    }

    [Fact]
    public async Task ApplyBeforeAnythingIsReadyFails()
    {
        Assert.Equal(ApplyUpdateOutcome.Failed, await _service.ApplyUpdateAsync());
    }

    [Theory]
    [InlineData("1.2.3", true)]
    [InlineData("1.3.0", false)]
    public void PendingMarkerResolvesAgainstRunningVersionAndIsDeleted(string attempted, bool succeeded)
    {
        var marker = PrivateField("_pendingMarkerPath");
        Directory.CreateDirectory(_downloadFolder);
        File.WriteAllText(marker, attempted);

        var report = _service.ResolvePendingUpdateAttempt();

        Assert.NotNull(report);
        Assert.Equal(succeeded, report.Succeeded);
        Assert.Equal(attempted, report.AttemptedVersion);
        Assert.False(File.Exists(marker));
    }

    private string PrivateField(string name) => (string)typeof(UpdateService)
        .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_service)!;

    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set; run the tests through run-tests.sh");

    /// <summary>
    /// Starts the stand-in on UPDATE_SERVER_URL serving a fresh installer file, and returns once it
    /// answers, so the service's short version-check timeout never meets a server still starting.
    /// </summary>
    private async Task<string> StartStubAsync(string version, string? sha256 = null, string changelog = "")
    {
        var installer = Path.Combine(_work, "setup.exe");
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(4096));
        var url = Setting("UPDATE_SERVER_URL");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { Setting("UPDATE_STUB_DLL"), "--urls", url, "--version", version,
                     "--file", installer, "--changelog", changelog,
                     "--cert", Setting("UPDATE_STUB_CERT"), "--key", Setting("UPDATE_STUB_KEY") })
            start.ArgumentList.Add(arg);
        if (sha256 is not null)
        {
            start.ArgumentList.Add("--sha256");
            start.ArgumentList.Add(sha256);
        }
        _stub = Process.Start(start)!;
        _stub.BeginOutputReadLine();
        _stub.BeginErrorReadLine();

        using var http = new HttpClient { BaseAddress = new Uri(url) };
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            Assert.False(_stub.HasExited, "the update stand-in exited on start");
            try
            {
                (await http.GetAsync("/api/app/latest-version")).EnsureSuccessStatusCode();
                return installer;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline)
            {
            }
        }
    }
}
