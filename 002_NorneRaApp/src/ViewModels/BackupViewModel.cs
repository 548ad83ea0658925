using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.App.Utils;
using NorneRa.Core.Backup;
using NorneRa.Core.Devices;

namespace NorneRa.App.ViewModels;

/// <summary>Drives the Backup tab: stamping a full copy of the connected device's
/// files and settings onto a folder/volume the user picks; <see cref="IsBackingUp"/>
/// only while that's actually running (cancellable).</summary>
public partial class BackupViewModel : ViewModelBase, IDisposable
{
    private readonly IDeviceSession _session;
    private readonly IDeviceDetectionService _detection;
    private readonly IDialogService _dialogs;
    private readonly ISettingsService _settings;
    private readonly ITx1000UpdateService? _tx1000;
    private bool _isLoadingSettings;
    private CancellationTokenSource? _backupCts;

    [ObservableProperty] private bool _isDeviceConnected;
    [ObservableProperty] private int _soundFileCount;
    [ObservableProperty] private int _categoryCount;
    [ObservableProperty] private int _foxCastFileCount;
    [ObservableProperty] private bool _hasCategoriesFile;
    // Matches the connected device's capabilities.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WhatIsBackedUp))]
    private bool _supportsCategories = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WhatIsBackedUp))]
    private bool _supportsFoxCast = true;
    /// <summary>"sounds, categories and FOXCAST sequences", adapting to the connected
    /// device — e.g. an XR6 has no FOXCAST, so that's left out of the wording.</summary>
    public string WhatIsBackedUp => (SupportsCategories, SupportsFoxCast) switch
    {
        (true, true) => "sounds, categories and FOXCAST sequences",
        (true, false) => "sounds and categories",
        (false, true) => "sounds and FOXCAST sequences",
        _ => "sounds",
    };
    [ObservableProperty] private bool _hasUnsavedChanges;
    [ObservableProperty] private bool _isDeviceBusy;

    /// <summary>Where the backup folder gets created. Remembered across app restarts
    /// (see <see cref="SavePersistedSettings"/>/<c>ISettingsService</c>).</summary>
    [ObservableProperty] private string _backupDestinationPath = "";
    /// <summary>Optional: drop the device model and a timestamp into the folder name
    /// so successive backups don't overwrite one another. Persisted alongside the
    /// destination path.</summary>
    [ObservableProperty] private bool _includeModelAndTimestamp;
    /// <summary>What <see cref="BackupDestinationPath"/> resolves to right now, shown
    /// in the view so there's no doubt about where things'll go before clicking
    /// Backup. Only set when <see cref="IncludeModelAndTimestamp"/> is on —
    /// otherwise the destination field above it is the same thing.</summary>
    [ObservableProperty] private string? _resolvedPathPreview;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BackupButtonText))] private bool _isBackingUp;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CancelBackupButtonText))] private bool _isCancellingBackup;
    /// <summary>True while either a backup or a restore is running.</summary>
    public bool IsBackupOrRestoreInProgress => IsBackingUp || IsRestoring;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressStatusText = "";
    [ObservableProperty] private string? _backupResultMessage;
    [ObservableProperty] private bool _hasBackupResult;
    [ObservableProperty] private bool _backupResultIsError;

    /// <summary>Where the backup being restored from lives. Kept separate from
    /// <see cref="BackupDestinationPath"/> (where the *next* backup goes) so browsing
    /// for one doesn't move the other.</summary>
    [ObservableProperty] private string? _restoreSourcePath;
    [ObservableProperty] private bool _isInspectingRestoreSource;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RestorePreviewIsInvalid))]
    private RestorePreview? _restorePreview;
    /// <summary>Mirrors <see cref="RestorePreview"/>'s own <c>IsValidBackup</c>, flipped
    /// here so a plain boolean binding can show/hide the "not a valid backup" warning
    /// without a converter.</summary>
    public bool RestorePreviewIsInvalid => RestorePreview is { IsValidBackup: false };
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RestoreButtonText))] private bool _isRestoring;
    [ObservableProperty] private double _restoreProgressPercent;
    [ObservableProperty] private string _restoreProgressStatusText = "";
    [ObservableProperty] private string? _restoreResultMessage;
    [ObservableProperty] private bool _hasRestoreResult;
    [ObservableProperty] private bool _restoreResultIsError;

    public BackupViewModel(IDeviceSession session, IDeviceDetectionService detection, IDialogService dialogs,
        ISettingsService settings, ITx1000UpdateService? tx1000 = null)
    {
        _session = session;
        _detection = detection;
        _dialogs = dialogs;
        _settings = settings;
        _tx1000 = tx1000;

        // Guarded by _isLoadingSettings so setting these doesn't immediately write back
        // the same values just loaded from settings.
        _isLoadingSettings = true;
        BackupDestinationPath = settings.Current.BackupDestinationPath
                                ?? UserFolders.DefaultBackupFolder;
        IncludeModelAndTimestamp = settings.Current.BackupIncludeModelAndTimestamp;
        _isLoadingSettings = false;

        _session.Loaded += (_, _) => Sync();
        _session.Cleared += (_, _) => Sync();
        _session.StateChanged += (_, _) => Sync();
        Sync();
    }

    private void Sync()
    {
        var snap = _session.Snapshot;
        // Both conditions are required: the session may report a connection before a snapshot is
        // loaded.
        IsDeviceConnected = _session.IsDeviceConnected && snap != null;
        SoundFileCount = snap?.Sounds.Count ?? 0;
        CategoryCount = snap?.Categories?.Categories.Count ?? 0;
        FoxCastFileCount = snap?.FoxCasts.Count ?? 0;
        HasCategoriesFile = snap?.Categories != null;
        // With no snapshot, both capabilities default to true, so the wording shows the fullest
        // list.
        SupportsCategories = snap?.Profile.SupportsCategories ?? true;
        SupportsFoxCast = snap?.Profile.SupportsFoxCast ?? true;
        HasUnsavedChanges = _session.IsDirty;
        // Saving or scanning blocks both backup and restore through CanPerformBackup and
        // CanRestore.
        IsDeviceBusy = _session.IsSaving || _session.IsScanning;
        // A preview read off the *previous* device (or off no device at all) doesn't
        // describe what's actually about to be overwritten here, so drop it.
        if (!IsDeviceConnected)
        {
            RestorePreview = null;
            HasRestoreResult = false;
        }
        UpdateResolvedPathPreview();
        // These command guards read plain fields and session state that raise no change
        // notification, so they are refreshed explicitly on every sync.
        NotifyCommandStates();
    }

    private void NotifyCommandStates()
    {
        PerformBackupCommand.NotifyCanExecuteChanged();
        CancelBackupCommand.NotifyCanExecuteChanged();
        RestoreCommand.NotifyCanExecuteChanged();
    }

    public string BackupButtonText => IsBackingUp ? "Backing Up…" : "Perform Backup";
    public string CancelBackupButtonText => IsCancellingBackup ? "Cancelling…" : "Cancel";
    public string RestoreButtonText => IsRestoring ? "Restoring…" : "Restore from Backup";

    partial void OnBackupDestinationPathChanged(string value)
    {
        UpdateResolvedPathPreview();
        SavePersistedSettings();
    }

    partial void OnIncludeModelAndTimestampChanged(bool value)
    {
        UpdateResolvedPathPreview();
        SavePersistedSettings();
    }

    partial void OnIsBackingUpChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBackupOrRestoreInProgress));
        NotifyCommandStates();
    }

    partial void OnIsCancellingBackupChanged(bool value) => NotifyCommandStates();

    partial void OnRestorePreviewChanged(RestorePreview? value) => NotifyCommandStates();

    partial void OnIsRestoringChanged(bool value)
    {
        OnPropertyChanged(nameof(IsBackupOrRestoreInProgress));
        NotifyCommandStates();
    }

    private void SavePersistedSettings()
    {
        // Skipped during constructor loading. Otherwise the change callbacks would save settings
        // twice while the values are being read from them.
        if (_isLoadingSettings) return;
        _settings.Current.BackupDestinationPath = BackupDestinationPath;
        _settings.Current.BackupIncludeModelAndTimestamp = IncludeModelAndTimestamp;
        _settings.Save();
    }

    /// <summary>Recomputed on every change that could affect it — destination path,
    /// the timestamp toggle, or which device is connected — so
    /// <see cref="ResolvedPathPreview"/> always matches what clicking Perform Backup would
    /// actually do right now.</summary>
    private void UpdateResolvedPathPreview()
    {
        // With the toggle off, the preview stays null because the destination field already shows
        // the target. With no device, there is no profile to build the name from.
        if (!IncludeModelAndTimestamp || _detection.CurrentDevice is not { } device)
        {
            ResolvedPathPreview = null;
            return;
        }

        // Uses DateTime.Now at preview time, so the timestamp shown can differ from the one
        // DeviceBackup.Run picks when Backup is actually clicked.
        var folderPath = DeviceBackup.BackupFolder(device.Profile, BackupDestinationPath,
            includeModelAndTimestamp: true, DateTime.Now);
        // Show the actual folder the device's files get copied into, not just the parent
        // wrapper folder one level up, so there's no ambiguity about where they land.
        ResolvedPathPreview = string.IsNullOrEmpty(device.Profile.SoundsFolder)
            ? folderPath
            : Path.Combine(folderPath, device.Profile.SoundsFolder);
    }

    // --- Backup tab ---

    [RelayCommand]
    private void ToggleIncludeModelAndTimestamp() => IncludeModelAndTimestamp = !IncludeModelAndTimestamp;

    [RelayCommand]
    private async Task BrowseDestinationAsync()
    {
        var picked = await _dialogs.PickFolderAsync("Select the backup destination", BackupDestinationPath);
        // A cancelled picker returns null or empty, and the current destination is kept.
        if (!string.IsNullOrEmpty(picked)) BackupDestinationPath = picked;
    }

    private bool CanPerformBackup() => IsDeviceConnected && !IsBackingUp && !IsRestoring && !IsDeviceBusy;

    [RelayCommand(CanExecute = nameof(CanPerformBackup))]
    private async Task PerformBackupAsync()
    {
        var device = _detection.CurrentDevice;
        if (device == null) return;

        IsBackingUp = true;
        IsCancellingBackup = false;
        HasBackupResult = false;
        ProgressPercent = 0;
        ProgressStatusText = "Starting…";

        // Progress<T> captures the current synchronization context when it is created here.
        // Callbacks reported from the Task.Run worker are therefore posted back to it before they
        // touch bound properties.
        var progress = new Progress<BackupProgress>(p =>
        {
            ProgressPercent = p.PercentComplete;
            ProgressStatusText = p.StatusText;
        });
        _backupCts = new CancellationTokenSource();
        var token = _backupCts.Token;

        try
        {
            // Copy the destination and toggle into locals before Task.Run. The worker then uses
            // the values from the moment of the click, even if the user edits these properties
            // while the backup runs.
            var destination = BackupDestinationPath;
            var includeModelAndTimestamp = IncludeModelAndTimestamp;
            var result = await Task.Run(() =>
                DeviceBackup.Run(device.Profile, device.RootPath, destination,
                    includeModelAndTimestamp, progress, token));

            // Set before either branch, so a cancelled run still shows a result. An exception from
            // Run skips this entirely and leaves no result shown.
            HasBackupResult = true;
            // Cancellation is reported through the result rather than thrown, so it is shown as a
            // non-error with the count of files copied before stopping.
            if (result.WasCancelled)
            {
                BackupResultIsError = false;
                BackupResultMessage = $"Backup cancelled. {Plural(result.FilesBackedUp, "file")} backed up before stopping.";
                return;
            }

            BackupResultIsError = result.Failures.Count > 0;
            BackupResultMessage = result.Failures.Count == 0
                ? $"{Plural(result.FilesBackedUp, "file")} backed up to\n{result.TargetRoot}"
                : $"Backed up {Plural(result.FilesBackedUp, "file")}, but {result.Failures.Count} failed: "
                  + string.Join("; ", result.Failures);
        }
        finally
        {
            // Runs on success, cancel or exception. Clearing IsBackingUp re-enables Backup and
            // disables Cancel through OnIsBackingUpChanged.
            IsBackingUp = false;
            IsCancellingBackup = false;
            _backupCts?.Dispose();
            _backupCts = null;
        }
    }

    /// <summary>
    /// Disabled after the first click, so Cancel cannot be signalled twice and the button shows
    /// "Cancelling…" until the run returns.
    /// </summary>
    private bool CanCancelBackup() => IsBackingUp && !IsCancellingBackup;

    [RelayCommand(CanExecute = nameof(CanCancelBackup))]
    private void CancelBackup()
    {
        // Setting this first disables the Cancel command through OnIsCancellingBackupChanged
        // before the token is signalled.
        IsCancellingBackup = true;
        ProgressStatusText = "Cancelling…";
        _backupCts?.Cancel();
    }

    // --- Restore tab ---

    [RelayCommand]
    private async Task BrowseRestoreSourceAsync()
    {
        // Defaults to wherever the Backup tab's own destination points, so a backup just
        // made there is close at hand when switching to the Restore tab.
        var picked = await _dialogs.PickFolderAsync("Select a backup to restore from",
            RestoreSourcePath ?? BackupDestinationPath);
        // Cancelling the picker leaves any earlier source, preview and result untouched.
        if (string.IsNullOrEmpty(picked)) return;

        RestoreSourcePath = picked;
        HasRestoreResult = false;
        // Cleared before the new inspection, so a stale valid preview cannot enable Restore for
        // the newly picked folder.
        RestorePreview = null;

        // With no device connected, only the source path is kept and no preview is built.
        // CanRestore then stays false until the user browses again with a device connected.
        var device = _detection.CurrentDevice;
        if (device == null)
            return;

        IsInspectingRestoreSource = true;
        try
        {
            // Inspection reads files, so it runs off the UI thread. The finally clears the busy
            // flag even if Inspect throws.
            RestorePreview = await Task.Run(() => DeviceRestore.Inspect(device.Profile, device.RootPath, picked));
        }
        finally
        {
            IsInspectingRestoreSource = false;
        }
    }

    private bool CanRestore() => IsDeviceConnected && !IsBackingUp && !IsRestoring && !IsDeviceBusy
                                  && RestorePreview is { IsValidBackup: true };

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        // Re-checks what CanRestore already guards, because the device or preview can change
        // between the button's enabled state and this call. Also binds non-null locals for the
        // rest of the method.
        if (_detection.CurrentDevice is not { } device
            || RestorePreview is not { IsValidBackup: true } preview
            || RestoreSourcePath is not { } sourcePath)
            return;

        var summaryParts = new System.Collections.Generic.List<string>();
        if (preview.SoundFileCount > 0) summaryParts.Add(Plural(preview.SoundFileCount, "sound file"));
        if (preview.HasCategoriesFile) summaryParts.Add($"{device.Profile.CategoriesFileName} " +
            $"({Plural(preview.CategoryCount, "category").Replace("categorys", "categories")})");
        if (preview.FoxCastFileCount > 0) summaryParts.Add(Plural(preview.FoxCastFileCount, "FOXCAST sequence"));

        // The wording uses WhatIsBackedUp for the current device's capabilities. The copied-in
        // list comes from the backup's own preview, so the two can name different things.
        var confirmMessage = $"This will permanently erase the connected {device.Profile.DisplayName}'s current {WhatIsBackedUp}, " +
                             $"then copy in {string.Join(", ", summaryParts)} from this backup. " +
                             "Your other files on the device are not touched. This cannot be undone." +
                             (_session.IsDirty ? " Your unsaved changes will be discarded too." : "") + " Continue?";
        if (!await _dialogs.ShowConfirmAsync("Restore from Backup", confirmMessage, "Restore",
                destructive: true))
            return;

        IsRestoring = true;
        HasRestoreResult = false;
        RestoreProgressPercent = 0;
        RestoreProgressStatusText = "Starting…";

        RestoreResult result;
        // Run inside the session's write scope so the shell-wide busy banner reports
        // this restore's progress too.
        using (_session.BeginWrite("Restoring from backup…"))
        {
            var progress = new Progress<BackupProgress>(p =>
            {
                RestoreProgressPercent = p.PercentComplete;
                RestoreProgressStatusText = p.StatusText;
                _session.ReportWriteProgress(p.PercentComplete, p.StatusText);
            });
            try
            {
                // The finally keeps IsRestoring from sticking true if the restore throws.
                result = await Task.Run(() =>
                {
                    // The source path, device and preview were all captured before the confirm
                    // dialog. The copy therefore runs against exactly what the user confirmed, not
                    // whatever these properties hold by now.
                    var restored = DeviceRestore.Run(device.Profile, device.RootPath, sourcePath, progress);
                    // Sweep macOS metadata debris off the device after the copy; a no-op
                    // where there's none.
                    MacOsMetadataCleaner.Clean(device.RootPath);
                    return restored;
                });
            }
            finally
            {
                IsRestoring = false;
                RestoreProgressStatusText = "";
            }
        }

        HasRestoreResult = true;
        RestoreResultIsError = result.Failures.Count > 0;
        RestoreResultMessage = result.Failures.Count == 0
            ? $"{Plural(result.FilesRestored, "file")} restored to your device."
            : result.DeviceWasChanged
                ? $"Restored {Plural(result.FilesRestored, "file")}, but {result.Failures.Count} failed: "
                  + string.Join("; ", result.Failures)
                : $"Nothing was changed on your device. {string.Join("; ", result.Failures)}";

        // A failed restore that left the device untouched skips the reload. The snapshot, and any
        // unsaved edits in it, stay as they were.
        if (result.DeviceWasChanged)
            // Even on a partial restore (some files succeeded before one failed), re-read
            // the device so what's shown matches what's actually on it now.
            await _session.LoadAsync();

        // After a fully successful restore, let the update service record the change
        // when one is available, and append whatever note it returns.
        var tx1000Note = result.DeviceWasChanged && result.Failures.Count == 0
                            && _tx1000 != null
            ? await _tx1000.RecordAfterChangeAsync(device)
            : null;
        if (tx1000Note != null) RestoreResultMessage += " " + tx1000Note;
    }

    private static string Plural(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// Only signals a running backup to stop. It neither waits for it nor disposes the source,
    /// because PerformBackupAsync's finally does that.
    /// </summary>
    public void Dispose() => _backupCts?.Cancel();
}
