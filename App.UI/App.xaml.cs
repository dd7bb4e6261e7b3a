using System.Threading.Tasks;
using System.Windows;
using App.Core.Licensing;
using App.Core.Services;
using App.Core.Update;
using App.UI.Dialogs;
using App.UI.ViewModels;
using App.UI.Views;

namespace App.UI;

/// <summary>
/// The program's Application. It is not called App: a type named App inside namespace App.UI
/// would hide the App.* namespaces from every qualified name below App.UI (App.Annotation.…,
/// App.Core.…), including the generated Main.
/// </summary>
public partial class DesktopApp : Application
{
    /// <summary>
    /// Settings load once and are shared by every window that saves them; the home window opens
    /// only when the licence server accepts this machine or the activation screen reports success.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Nothing may end the app while no window is up (between the gate and home, say); the
        // home window ends it once it is the main window.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var settingsService = new AppSettingsService();
        var settings = settingsService.Load();

        var updateService = new UpdateService();
        if (updateService.ResolvePendingUpdateAttempt() is { } report)
            CenteredMessageBox.Show(null,
                report.Succeeded
                    ? $"The app was updated to version {report.AttemptedVersion}."
                    : $"The update to version {report.AttemptedVersion} did not install.",
                "Update", MessageBoxButton.OK, report.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
        var updateCheck = Task.Run(() => updateService.CheckForUpdateAsync());

        var licenseService = new LicenseService();
        void ShowHome()
        {
            var home = new HomeViewModel(settings, settingsService, licenseService, updateService, updateCheck);
            home.OfferRecovery();
            var window = new HomeWindow(home);
            ApplyTitleBar(window, settings.DarkTheme);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }

        if (await licenseService.IsLicensedAsync())
        {
            ShowHome();
            return;
        }

        var activation = new ActivationViewModel(licenseService);
        var activationWindow = new ActivationWindow(activation);
        ApplyTitleBar(activationWindow, settings.DarkTheme);
        var activated = false;
        activation.Activated += (_, _) =>
        {
            activated = true;
            ShowHome();
            activationWindow.Close();
        };
        // Closing the activation screen without a licence ends the app.
        activationWindow.Closed += (_, _) => { if (!activated) Shutdown(); };
        activationWindow.Show();
    }

    /// <summary>The dark title bar can only be set once the window has its handle.</summary>
    internal static void ApplyTitleBar(Window window, bool dark) =>
        window.SourceInitialized += (_, _) => DwmTitleBar.Apply(window, dark);
}
