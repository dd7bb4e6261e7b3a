/*
 * Drives the activation flow as a small state machine over ActivationScreen, where the user either
 * starts a trial or enters a license key. Each path shows a busy screen while the license service
 * works. Every command is enabled only on its matching screen, so the busy screens disable them
 * all and block repeat submissions. Success raises Activated, while failure returns to the
 * starting screen with the service's error.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using App.Core.Licensing;
using App.Core.Mvvm;

namespace App.UI.ViewModels;

/// <summary>
/// Choice and KeyEntry accept input; each Busy value is shown while its matching service call runs.
/// </summary>
public enum ActivationScreen
{
    Choice,
    TrialBusy,
    KeyEntry,
    KeyBusy,
}

public class ActivationViewModel : ObservableObject
{
    private readonly LicenseService _licenseService;

    public ActivationViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService;
        StartTrialCommand = new AsyncRelayCommand(StartTrialAsync, () => Screen == ActivationScreen.Choice);
        ShowKeyEntryCommand = new RelayCommand(ShowKeyEntry, () => Screen == ActivationScreen.Choice);
        BackToChoiceCommand = new RelayCommand(BackToChoice, () => Screen == ActivationScreen.KeyEntry);
        ActivateKeyCommand = new AsyncRelayCommand(ActivateKeyAsync, () => Screen == ActivationScreen.KeyEntry && !string.IsNullOrWhiteSpace(LicenseKey));
    }

    public event EventHandler? Activated;

    private ActivationScreen _screen;
    public ActivationScreen Screen
    {
        get => _screen;
        // WPF re-queries CanExecute only on its own cues, so a screen change forces every
        // command's enabled state to refresh.
        private set { if (SetProperty(ref _screen, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _licenseKey = "";
    public string LicenseKey
    {
        get => _licenseKey;
        // Also forces a requery, because ActivateKeyCommand stays disabled while the key is blank
        // or whitespace.
        set { if (SetProperty(ref _licenseKey, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string? _errorMessage;
    public string? ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    public ICommand StartTrialCommand { get; }
    public ICommand ShowKeyEntryCommand { get; }
    public ICommand BackToChoiceCommand { get; }
    public ICommand ActivateKeyCommand { get; }

    private void ShowKeyEntry()
    {
        ErrorMessage = null;
        Screen = ActivationScreen.KeyEntry;
    }

    private void BackToChoice()
    {
        ErrorMessage = null;
        Screen = ActivationScreen.Choice;
    }

    private async Task StartTrialAsync()
    {
        ErrorMessage = null;
        Screen = ActivationScreen.TrialBusy;
        var (success, error) = await _licenseService.StartTrialAsync();
        // On success the screen stays in its busy state, and the handler of Activated is expected
        // to move on.
        if (success) { Activated?.Invoke(this, EventArgs.Empty); return; }
        ErrorMessage = error;
        Screen = ActivationScreen.Choice;
    }

    private async Task ActivateKeyAsync()
    {
        ErrorMessage = null;
        Screen = ActivationScreen.KeyBusy;
        // The key is sent exactly as typed, with no trimming.
        var (success, error) = await _licenseService.ActivateAsync(LicenseKey);
        if (success) { Activated?.Invoke(this, EventArgs.Empty); return; }
        ErrorMessage = error;
        Screen = ActivationScreen.KeyEntry;
    }
}
