using App.Core.Licensing;

namespace App.Tests;

/// <summary>
/// Runs against the licence stand-in that run-tests.sh starts and names in LICENSE_SERVER_URL; the
/// Unreachable test runs alone with that address pointing at a closed port.
/// </summary>
public class LicenseServiceTests
{
    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NTClass", "license.json");

    [Fact]
    public async Task Refused_trial_and_key_store_nothing_and_leave_the_gate_shut()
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
    public async Task Gate_asks_the_server_about_a_stored_token()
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
    public async Task Client_signs_each_request_and_carries_the_error_code()
    {
        // The stand-in answers an unsigned request with missing_signature, so its endpoint code
        // shows the signature headers were sent.
        var result = await new LicenseApiClient().ValidateAsync("token", "fingerprint");
        Assert.False(result.Success);
        Assert.Equal("invalid_token", result.ErrorCode);
        Assert.Equal("""{"error":"invalid_token"}""", result.ErrorDetail);
    }

    [Fact]
    [Trait("Server", "Unreachable")]
    public async Task Unreachable_server_gives_the_network_message()
    {
        Assert.Equal((false, "Could not reach the license server. Please check your internet connection and try again."),
            await new LicenseService().StartTrialAsync());
    }
}
