/*
 * Backs the account information view by first showing the license service's cached account info
 * and then replacing it with a live fetch. If the refresh fails, the cached copy stays visible
 * along with a reason. LoadAsync drives every state change and sends both data sources through
 * ApplyData. ApplyData fills the bound properties and the Devices list, then raises change
 * notifications for the renewal properties that depend on the clock. RenewCommand opens a
 * prefilled mail draft and is enabled only while the renewal nudge applies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using App.Core.Licensing;
using App.Core.Mvvm;

namespace App.UI.ViewModels;

public class AccountInfoViewModel : ObservableObject
{
    private readonly LicenseService _licenseService;

    public AccountInfoViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService;
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        // Renewal is offered only while ShowRenewalNudge holds, which is within 30 days of expiry
        // or at any time after it.
        RenewCommand = new RelayCommand(OpenRenewalContact, () => ShowRenewalNudge);
    }

    // --- Properties ---

    private bool _isApplicable;
    /// <summary>
    /// Goes false only when the service returns no result at all, which LoadAsync treats as account
    /// info not applying.
    /// </summary>
    public bool IsApplicable { get => _isApplicable; private set => SetProperty(ref _isApplicable, value); }

    private bool _isLoaded;
    public bool IsLoaded { get => _isLoaded; private set => SetProperty(ref _isLoaded, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    private bool _isShowingCachedData;
    /// <summary>
    /// Set true whenever cached data is applied, and stays true if the following refresh fails;
    /// only a fresh apply clears it.
    /// </summary>
    public bool IsShowingCachedData { get => _isShowingCachedData; private set => SetProperty(ref _isShowingCachedData, value); }

    private DateTime? _lastUpdatedUtc;
    public DateTime? LastUpdatedUtc { get => _lastUpdatedUtc; private set => SetProperty(ref _lastUpdatedUtc, value); }

    private string _cachedDataReason = "";
    /// <summary>
    /// Explains why cached data is still shown; it is set only on a failed refresh and cleared on a
    /// fresh apply.
    /// </summary>
    public string CachedDataReason { get => _cachedDataReason; private set => SetProperty(ref _cachedDataReason, value); }

    private string _errorMessage = null!;
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    private string _customerName = "";
    public string CustomerName { get => _customerName; private set => SetProperty(ref _customerName, value); }

    private string _customerEmail = "";
    public string CustomerEmail { get => _customerEmail; private set => SetProperty(ref _customerEmail, value); }

    private string? _customerPhoneMasked;
    public string? CustomerPhoneMasked { get => _customerPhoneMasked; private set => SetProperty(ref _customerPhoneMasked, value); }

    private string _planType = "";
    public string PlanType { get => _planType; private set => SetProperty(ref _planType, value); }

    private DateTime? _expiresAtUtc;
    public DateTime? ExpiresAtUtc { get => _expiresAtUtc; private set => SetProperty(ref _expiresAtUtc, value); }

    private bool _hasAiAddon;
    public bool HasAiAddon { get => _hasAiAddon; private set => SetProperty(ref _hasAiAddon, value); }

    private DateTime? _aiAddonExpiresAtUtc;
    public DateTime? AiAddonExpiresAtUtc { get => _aiAddonExpiresAtUtc; private set => SetProperty(ref _aiAddonExpiresAtUtc, value); }

    public ObservableCollection<AccountDeviceItem> Devices { get; } = new ObservableCollection<AccountDeviceItem>();

    /// <summary>
    /// Also true once expired, because the difference is then negative; for example, 45 days left
    /// gives false, while 12 days or -3 days gives true.
    /// </summary>
    public bool ShowRenewalNudge => ExpiresAtUtc is { } exp && (exp - DateTime.UtcNow).TotalDays < 30;

    public bool IsExpired => ExpiresAtUtc is { } exp && exp < DateTime.UtcNow;

    public string RenewalMessage
    {
        get
        {
            if (ExpiresAtUtc is not { } exp) return "";
            if (IsExpired)
            {
                // Floor counts whole days since expiry: 1.6 days ago gives 1, and anything under
                // one day gives 0, which reads as expired today.
                var daysAgo = (int)Math.Floor((DateTime.UtcNow - exp).TotalDays);
                return daysAgo > 0 ? $"Your plan expired {daysAgo} day(s) ago." : "Your plan expired today.";
            }
            // Ceiling rounds partial days up, so 10.2 days left reads as 11 and 0.3 days reads as
            // 1.
            var days = (int)Math.Ceiling((exp - DateTime.UtcNow).TotalDays);
            return $"Your plan expires in {days} day(s).";
        }
    }

    // --- Commands ---

    public AsyncRelayCommand LoadCommand { get; }
    public RelayCommand RenewCommand { get; }

    public async Task LoadAsync()
    {
        // A call made while a load is running is ignored, so overlapping commands cannot
        // interleave their property updates.
        if (IsLoading) return;
        IsLoading = true;
        ErrorMessage = null!;
        try
        {
            // Cached data is applied before the network call so the view has content while the
            // live fetch is pending; it is flagged as not fresh.
            var cached = _licenseService.GetCachedAccountInfo();
            if (cached is not null)
            {
                ApplyData(cached.Data, cached.CachedAtUtc, false);
                IsApplicable = true;
                IsLoaded = true;
            }

            var result = await _licenseService.GetAccountInfoAsync();
            // A null result hides the view even if cached data was just applied.
            if (result is null) { IsApplicable = false; IsLoaded = false; return; }

            IsApplicable = true;
            if (!result.Success || result.Data is null)
            {
                // Without a cache there is nothing to show, so the error replaces the view; with a
                // cache, the cached data stays and only the reason is set.
                if (cached is null) { IsLoaded = false; ErrorMessage = "Could not load account info. Please check your internet connection and try again."; return; }
                CachedDataReason = result.ErrorCode == "network_error" ? "No internet connection" : "Could not refresh live data";
                return;
            }

            // Live data is stamped with the current time, which clears the cached flag and the
            // reason.
            ApplyData(result.Data, DateTime.UtcNow, true);
            IsLoaded = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // The outcome depends on whether anything is already on screen: with no data it sets
            // an error, and after cached data it only records why the view is stale.
            if (!IsLoaded) ErrorMessage = "Could not load account info. Please try again.";
            else CachedDataReason = "Could not refresh live data";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyData(AccountInfoResponse data, DateTime asOfUtc, bool isFresh)
    {
        CustomerName = data.CustomerName;
        CustomerEmail = data.CustomerEmail;
        CustomerPhoneMasked = data.CustomerPhoneMasked;
        // Upper-cases just the first character and keeps the rest, so "pro" becomes "Pro"; null or
        // empty values pass through unchanged.
        PlanType = string.IsNullOrEmpty(data.PlanType) ? data.PlanType : char.ToUpperInvariant(data.PlanType[0]) + data.PlanType[1..];
        ExpiresAtUtc = TryParseUtc(data.ExpiresAt);
        HasAiAddon = data.HasAiAddon;
        AiAddonExpiresAtUtc = TryParseUtc(data.AiAddonExpiresAt);

        // Blank or whitespace device names are shown as Unknown Device, and unparseable dates
        // become null.
        var devices = data.Devices.Select(device => new AccountDeviceItem
        {
            DeviceName = string.IsNullOrWhiteSpace(device.DeviceName) ? "Unknown Device" : device.DeviceName,
            FingerprintSuffix = device.FingerprintSuffix,
            ActivatedAtUtc = TryParseUtc(device.ActivatedAt),
            LastSeenAtUtc = TryParseUtc(device.LastSeenAt),
        }).ToList();

        // The comparison is order-sensitive, so the same devices returned in a different order
        // still trigger a rebuild.
        if (!Devices.SequenceEqual(devices, AccountDeviceItemComparer.Instance))
        {
            Devices.Clear();
            foreach (var device in devices) Devices.Add(device);
        }

        LastUpdatedUtc = asOfUtc;
        IsShowingCachedData = !isFresh;
        if (isFresh) CachedDataReason = "";
        // These properties are computed from ExpiresAtUtc and the current clock and have no
        // setter, so the view learns of changes only through these explicit notifications.
        OnPropertyChanged(nameof(ShowRenewalNudge));
        OnPropertyChanged(nameof(IsExpired));
        OnPropertyChanged(nameof(RenewalMessage));
    }

    private void OpenRenewalContact()
    {
        var subject = Uri.EscapeDataString("ValvaLio Plan Renewal - " + CustomerName);
        // Both parts are URI-escaped so spaces, newlines and ampersands in names do not break the
        // mailto query; a null expiry formats as empty.
        var body = Uri.EscapeDataString($"License-holder: {CustomerName}\nPlan: {PlanType}\nExpires: {ExpiresAtUtc:yyyy-MM-dd}");
        var mailto = $"mailto:support@vendor.example?subject={subject}&body={body}";
        try
        {
            // UseShellExecute hands the mailto link to the default handler; a launch failure is
            // swallowed, so the command simply does nothing.
            Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// A value without an offset is read as UTC, and one with an offset is converted to UTC; null,
    /// empty or unparseable input yields null.
    /// </summary>
    private static DateTime? TryParseUtc(string? value) =>
        !string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt) ? dt : null;
}

/// <summary>
/// One row in the Devices list. Compared field by field through
/// <see cref="AccountDeviceItemComparer"/> so a refresh that returns the same
/// data can SequenceEqual-match without <see cref="AccountInfoViewModel.Devices"/>
/// being cleared and re-populated — avoids a visible rebuild/flicker on
/// background refresh.
/// </summary>
public class AccountDeviceItem
{
    public string DeviceName { get; init; } = "";
    public string FingerprintSuffix { get; init; } = "";
    public DateTime? ActivatedAtUtc { get; init; }
    public DateTime? LastSeenAtUtc { get; init; }
}

internal sealed class AccountDeviceItemComparer : IEqualityComparer<AccountDeviceItem>
{
    public static readonly AccountDeviceItemComparer Instance = new();

    /// <summary>
    /// Two nulls match through ReferenceEquals, while a null against a non-null never matches.
    /// </summary>
    public bool Equals(AccountDeviceItem? x, AccountDeviceItem? y) =>
        ReferenceEquals(x, y)
        || (x is not null && y is not null
            && x.DeviceName == y.DeviceName
            && x.FingerprintSuffix == y.FingerprintSuffix
            && x.ActivatedAtUtc == y.ActivatedAtUtc
            && x.LastSeenAtUtc == y.LastSeenAtUtc);

    /// <summary>
    /// Hashes the same four fields that Equals compares, so equal items always produce equal
    /// hashes.
    /// </summary>
    public int GetHashCode(AccountDeviceItem obj) =>
        HashCode.Combine(obj.DeviceName, obj.FingerprintSuffix, obj.ActivatedAtUtc, obj.LastSeenAtUtc);
}
