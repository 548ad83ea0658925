/*
 * Holds the settings screen's state: a UI scale that is snapped to one of three presets and saved
 * through the settings service whenever it changes, support actions that copy a diagnostics report
 * or open the log folder, and an update check that reports its status and can open a download
 * page. The diagnostics and update services are optional. When either is null, its commands return
 * without doing anything and the matching Has flag is false. The URL from the last check is kept
 * so that the download command can open it later.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;

namespace NorneRa.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>The three UI sizes BELTELIX offers — bigger text and controls for high-DPI
    /// monitors and accessibility, including senior users.</summary>
    public const double NormalScale = 1.0;
    public const double LargeScale = 1.15;
    public const double ExtraLargeScale = 1.3;

    private readonly ISettingsService _settingsService;
    // Support tools — both optional, so the settings test's one-argument construction
    // leaves the diagnostics section simply empty.
    private readonly IDiagnosticsService? _diagnostics;
    private readonly IUpdateCheckService? _updateCheck;
    /// <summary>
    /// Set by CheckForUpdateAsync and read by OpenUpdateDownload. It stays null until a check has
    /// completed.
    /// </summary>
    private string? _updateUrl;

    /// <summary>
    /// Each change raises notifications for the three IsUiScale flags so the preset selectors
    /// refresh, and the generated setter then calls OnUiScaleChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUiScaleNormal), nameof(IsUiScaleLarge),
        nameof(IsUiScaleExtraLarge))]
    private double _uiScale;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSupportMessage))]
    private string _supportMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateMessage))]
    private string _updateMessage = "";

    [ObservableProperty]
    private bool _hasUpdateDownloadUrl;

    [ObservableProperty]
    private bool _isCheckingForUpdate;

    /// <summary>
    /// An empty string means there is no message, so the message area can be hidden.
    /// </summary>
    public bool HasSupportMessage => SupportMessage.Length > 0;
    public bool HasUpdateMessage => UpdateMessage.Length > 0;

    public SettingsViewModel(ISettingsService settingsService,
                             IDiagnosticsService? diagnostics = null,
                             IUpdateCheckService? updateCheck = null)
    {
        _settingsService = settingsService;
        _diagnostics = diagnostics;
        _updateCheck = updateCheck;
        // Assigning the backing field rather than the property keeps construction from running
        // OnUiScaleChanged and saving. For example, a stored 1.2 is 0.2, 0.05 and 0.1 from the
        // presets, so it becomes 1.15.
        _uiScale = Normalize(settingsService.Current.UiScale);
    }

    /// <summary>
    /// A 0.01 tolerance absorbs floating-point error, and because the presets are 0.15 apart, at
    /// most one of the three flags is true.
    /// </summary>
    public bool IsUiScaleNormal => Math.Abs(UiScale - NormalScale) < 0.01;
    public bool IsUiScaleLarge => Math.Abs(UiScale - LargeScale) < 0.01;
    public bool IsUiScaleExtraLarge => Math.Abs(UiScale - ExtraLargeScale) < 0.01;

    public string AppVersion => DiagnosticsReport.AppVersion();
    public bool HasSupportTools => _diagnostics != null;

    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        if (_diagnostics == null) return;
        var copied = await _diagnostics.CopyTextAsync(_diagnostics.BuildReport());
        SupportMessage = copied
            ? "Diagnostics copied. Paste them into your message to BELTELIX."
            : "The diagnostics couldn't be copied to the clipboard.";
    }

    [RelayCommand]
    private void OpenLogFolder()
    {
        if (_diagnostics == null) return;
        // A null result clears any earlier message.
        SupportMessage = _diagnostics.OpenLogFolder() ?? "";
    }

    // ---- Update check ----
    // Informational only: it reports what's out there and opens the download page;
    // it never installs, patches or overwrites anything.
    public bool HasUpdateCheck => _updateCheck != null;

    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        if (_updateCheck == null) return;
        // The busy flag is cleared in the finally block even if CheckAsync throws, and the
        // exception still propagates.
        IsCheckingForUpdate = true;
        UpdateMessage = "Checking...";
        HasUpdateDownloadUrl = false;
        try
        {
            var result = await _updateCheck.CheckAsync();
            _updateUrl = result.DownloadUrl;
            // The download button is offered only when the result carries a URL.
            HasUpdateDownloadUrl = result.DownloadUrl != null;
            // Any status other than the three named ones falls through to the generic connection
            // message.
            UpdateMessage = result.Status switch
            {
                UpdateCheckStatus.UpdateAvailable => result.Published != null
                    ? $"Version {result.LatestVersion} is available (published {result.Published})."
                    : $"Version {result.LatestVersion} is available.",
                UpdateCheckStatus.UpToDate =>
                    $"You have the most recent version ({AppVersion}).",
                UpdateCheckStatus.NotConfigured =>
                    "Update checking isn't set up in this build.",
                _ => "Couldn't check for updates right now. Check your connection and try again.",
            };
        }
        finally
        {
            IsCheckingForUpdate = false;
        }
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        // Does nothing when there is no service or no URL yet. A message is set only when opening
        // the page fails.
        if (_updateCheck != null && _updateUrl != null
            && !_updateCheck.TryOpenDownloadPage(_updateUrl))
            UpdateMessage = "The download page couldn't be opened.";
    }

    [RelayCommand]
    private void SetUiScaleNormal() => UiScale = NormalScale;

    [RelayCommand]
    private void SetUiScaleLarge() => UiScale = LargeScale;

    [RelayCommand]
    private void SetUiScaleExtraLarge() => UiScale = ExtraLargeScale;

    // A settings file could hold any value; snap it to the nearest preset.
    private static double Normalize(double scale) =>
        new[] { NormalScale, LargeScale, ExtraLargeScale }
            .MinBy(preset => Math.Abs(preset - scale));

    /// <summary>
    /// Writes into the shared Current settings object and saves right away, so every preset click
    /// is persisted.
    /// </summary>
    partial void OnUiScaleChanged(double value)
    {
        _settingsService.Current.UiScale = value;
        _settingsService.Save();
    }
}
