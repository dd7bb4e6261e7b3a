/*
 * Checks that settings saved by one AppSettingsService are read back by a new instance, and that a
 * missing file, malformed JSON or a literal null loads as defaults. Both tests use the real
 * settings file in the user's app-data folder, so the class runs in the GlobalState collection and
 * deletes that file after each test.
 */
using App.Core.Services;

namespace App.Tests;

[Collection("GlobalState")]
public sealed class AppSettingsServiceTests : IDisposable
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NTClass", "settings.json");

    public void Dispose() => File.Delete(SettingsPath);

    [Fact]
    public void SavedSettingsComeBackInANewService()
    {
        new AppSettingsService().Save(new AppSettings
        {
            DarkTheme = false, RecentFilePaths = { "a.ntclass" }, PenAutoDetectFlipTipHidWidthThreshold = 12, TotalClassesTaught = 3,
        });
        var loaded = new AppSettingsService().Load();
        // SidebarOpen is never set before saving, so the expected true shows that the default
        // survives the round trip.
        Assert.Equal((false, true, 12u, 3), (loaded.DarkTheme, loaded.SidebarOpen, loaded.PenAutoDetectFlipTipHidWidthThreshold, loaded.TotalClassesTaught));
        Assert.Equal(new[] { "a.ntclass" }, loaded.RecentFilePaths);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void MissingOrUnreadableFileGivesDefaults(string? content)
    {
        var service = new AppSettingsService();
        if (content == null) File.Delete(SettingsPath); else File.WriteAllText(SettingsPath, content);
        var loaded = service.Load();
        Assert.Equal((true, true, 1.0, null), (loaded.SidebarOpen, loaded.DarkTheme, loaded.RadialWheelScale, loaded.LastSavedFilePath));
    }
}
