using System.IO;
using System.Text.Json;

namespace App.Core.Services;

/// <summary>
/// Persisted user settings — sidebar open state, theme, last saved file path, and
/// usage counts — stored at
/// <c>%APPDATA%\NTClass\settings.json</c>.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// A property that is missing from the JSON keeps the default set here.
    /// </summary>
    public bool SidebarOpen { get; set; } = true;
    public bool DarkTheme { get; set; } = true;
    public double RadialWheelScale { get; set; } = 1.0;
    public string? LastSavedFilePath { get; set; }

    /// <summary>Saved deck file paths.</summary>
    public List<string> RecentFilePaths { get; set; } = new();

    /// <summary>
    /// Null means no saved value, so the classifier keeps its own default threshold.
    /// </summary>
    public uint? PenAutoDetectFlipTipHidWidthThreshold { get; set; }
    public int TotalDecksCreated { get; set; }
    public int TotalClassesTaught { get; set; }
}

public class AppSettingsService : IAppSettingsService
{
    private readonly string _settingsFilePath;

    public AppSettingsService()
    {
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NTClass");
        // The folder is created up front so that Save never fails because the directory is
        // missing.
        Directory.CreateDirectory(appDir);
        _settingsFilePath = Path.Combine(appDir, "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsFilePath)) return new AppSettings();
        try
        {
            var json = File.ReadAllText(_settingsFilePath);
            // A file holding JSON null deserializes to null and falls back to defaults.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Fail quiet: a corrupt or unreadable settings file never blocks launching
            // itself — defaults are always an acceptable fallback here.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            // The whole object is written every time, so one successful save restores any values a
            // failed save lost.
            var json = JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsFilePath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fail quiet, same rationale as Load: a failed settings write never interrupts
            // the user's own work session; the next successful save writes everything again anyway.
        }
    }
}
