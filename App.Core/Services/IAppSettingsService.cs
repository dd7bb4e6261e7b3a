namespace App.Core.Services;

/// <summary>
/// Lets windows that change a setting save it without knowing where settings live.
/// </summary>
public interface IAppSettingsService
{
    AppSettings Load();
    void Save(AppSettings settings);
}
