using App.Core.Licensing;

namespace App.Tests;

/// <summary>
/// Runs against the licence stand-in that run-tests.sh starts and names in LICENSE_SERVER_URL; the
/// Unreachable test runs alone with that address pointing at a closed port.
/// </summary>
public sealed class LicenseServiceTests
{
    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NTClass", "license.json");

    [Fact]
    public async Task RefusedTrialAndKeyStoreNothingAndLeaveTheGateShut()
    {
        var service = new LicenseService();

        Assert.Equal((false, "A free trial is not available on this computer. Please enter a license key."),
            await service.StartTrialAsync());
        Assert.Equal((false, "This license key is not valid. Please check it and try again."),
            await service.ActivateAsync("AAAA-BBBB-CCCC-DDDD"));

        Assert.False(File.Exists(StateFile));
        Assert.False(await service.IsLicensedAsync());
        Assert.Null(await service.GetAccountInfoAsync());
        Assert.Null(service.GetCachedAccountInfo());
    }

    [Fact]
    public async Task GateAsksTheServerAboutAStoredToken()
    {
        var service = new LicenseService();
        File.WriteAllText(StateFile, """{"LicenseKey":"AAAA-BBBB","Token":"not-granted"}""");
        try
        {
            Assert.False(await service.IsLicensedAsync());
            // With a key stored the account call is made, and its refusal is handed back.
            var info = await service.GetAccountInfoAsync();
            Assert.Equal("invalid_key", info?.ErrorCode);
            Assert.Null(service.GetCachedAccountInfo());
        }
        finally { File.Delete(StateFile); }
    }

    [Fact]
    [Trait("Server", "Unreachable")]
    public async Task UnreachableServerGivesTheNetworkMessage()
    {
        Assert.Equal((false, "Could not reach the license server. Please check your internet connection and try again."),
            await new LicenseService().StartTrialAsync());
    }
}
