using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Models;
using NorneRa.App.Services;
using NorneRa.Core.Devices;

namespace NorneRa.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private const string DisconnectedTitle = "No device connected";
    private const string DisconnectedSubtitle = "Plug in your BELTELIX caller";

    private readonly SoundsViewModel _soundsViewModel;
    private readonly FoxCastViewModel _foxCastViewModel;
    private readonly BackupViewModel _backupViewModel;
    private readonly SoundStoreViewModel _soundStoreViewModel;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly IDeviceSession _session;
    private readonly IDeviceDetectionService _deviceDetectionService;
    private readonly IDeviceEjectService _deviceEjectService;
    private readonly IDialogService _dialogs;

    [ObservableProperty]
    private NavSection _currentSection;

    [ObservableProperty]
    private ViewModelBase _currentPage;

    [ObservableProperty]
    private bool _isDeviceConnected;

    [ObservableProperty]
    private string _deviceStatusTitle = DisconnectedTitle;

    [ObservableProperty]
    private string _deviceStatusSubtitle = DisconnectedSubtitle;

    /// <summary>False while a device without FOXCAST support is connected; disables the FOXCAST nav item.</summary>
    [ObservableProperty]
    private bool _supportsFoxCast = true;

    /// <summary>Tooltip for the FOXCAST nav button, set from the connected device's profile.</summary>
    [ObservableProperty]
    private string _foxCastButtonTip = "Build and edit FOXCAST sequences";

    /// <summary>The connected device's model. Null when nothing is connected.</summary>
    [ObservableProperty]
    private DeviceModel? _currentDeviceModel;

    /// <summary>Mirrors <see cref="SettingsViewModel.UiScale"/>.</summary>
    [ObservableProperty]
    private double _uiScale;

    /// <summary>True while the device is being safely removed; disables the eject command and stops re-detection.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EjectCommand))]
    private bool _isEjecting;

    public MainWindowViewModel(
        SoundsViewModel soundsViewModel,
        FoxCastViewModel foxCastViewModel,
        BackupViewModel backupViewModel,
        SoundStoreViewModel soundStoreViewModel,
        SettingsViewModel settingsViewModel,
        IDeviceSession session,
        IDeviceDetectionService deviceDetectionService,
        IDeviceEjectService deviceEjectService,
        IDialogService dialogs)
    {
        _soundsViewModel = soundsViewModel;
        _foxCastViewModel = foxCastViewModel;
        _backupViewModel = backupViewModel;
        _soundStoreViewModel = soundStoreViewModel;
        _settingsViewModel = settingsViewModel;
        _session = session;
        _deviceDetectionService = deviceDetectionService;
        _deviceEjectService = deviceEjectService;
        _dialogs = dialogs;

        _currentPage = _soundsViewModel;

        _uiScale = settingsViewModel.UiScale;
        // UiScale is seeded from settings and then kept in sync; other property changes on
        // settings are ignored.
        settingsViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SettingsViewModel.UiScale))
            {
                UiScale = settingsViewModel.UiScale;
            }
        };

        // The device handlers replace the status text, model and FOXCAST availability together so
        // the nav bar always matches the connected profile.
        deviceDetectionService.DeviceConnected += (_, device) =>
        {
            IsDeviceConnected = true;
            DeviceStatusTitle = $"{device.Profile.DisplayName} connected";
            // Trailing separators are trimmed so a root path ending in a slash shows as a plain
            // drive name.
            DeviceStatusSubtitle = $"Drive {device.RootPath.TrimEnd('\\', '/')}";
            CurrentDeviceModel = device.Profile.Model;

            SupportsFoxCast = device.Profile.SupportsFoxCast;
            FoxCastButtonTip = device.Profile.SupportsFoxCast
                ? "Build and edit FOXCAST sequences"
                : $"The {device.Profile.DisplayName} doesn't support FOXCAST";

            // If FOXCAST is the open section and the new device doesn't support it, drop back to Sounds.
            if (!device.Profile.SupportsFoxCast && CurrentSection == NavSection.FoxCast)
            {
                // This has to follow the SupportsFoxCast update; the guard in NavigateTo would
                // otherwise still see the old value.
                NavigateTo(NavSection.Sounds);
            }
        };
        deviceDetectionService.DeviceDisconnected += (_, _) =>
        {
            IsDeviceConnected = false;
            DeviceStatusTitle = DisconnectedTitle;
            DeviceStatusSubtitle = DisconnectedSubtitle;
            CurrentDeviceModel = null;

            // With nothing connected, FOXCAST is shown as available again so the nav item doesn't
            // stay disabled from a previous device.
            SupportsFoxCast = true;
            FoxCastButtonTip = "Build and edit FOXCAST sequences";
        };
        // Start is called last so no event can arrive before every handler is attached.
        deviceDetectionService.Start();
    }

    /// <summary>Whether the shared session has unsaved changes.</summary>
    public bool HasUnsavedChanges => _session.IsDirty;

    /// <summary>True while a save or a restore is writing to the device; used to stop an eject mid-write.</summary>
    public bool IsSaving => _session.IsSaving;

    /// <summary>True while a backup or restore is running; used to stop an eject mid-copy.</summary>
    public bool IsBackupOrRestoreInProgress => _backupViewModel.IsBackupOrRestoreInProgress;

    [RelayCommand]
    private void NavigateTo(NavSection section)
    {
        // Direct calls are refused while FOXCAST is unsupported, leaving the current section
        // unchanged.
        if (section == NavSection.FoxCast && !SupportsFoxCast)
        {
            return; // guard in case something calls NavigateTo directly
        }

        CurrentSection = section;

        // Unknown sections fall back to the Sounds page, though CurrentSection still records the
        // requested value.
        CurrentPage = section switch
        {
            NavSection.Sounds => _soundsViewModel,
            NavSection.FoxCast => _foxCastViewModel,
            NavSection.Backup => _backupViewModel,
            NavSection.SoundStore => _soundStoreViewModel,
            NavSection.Settings => _settingsViewModel,
            _ => _soundsViewModel,
        };
    }

    /// <summary>Ctrl+F9: opens Settings and copies the diagnostics report for support.</summary>
    [RelayCommand]
    private Task OpenDiagnosticsAsync()
    {
        NavigateTo(NavSection.Settings);
        return _settingsViewModel.CopyDiagnosticsCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private Task AutoSortAsync()
    {
        // Auto-sort only applies on the Sounds page; otherwise, or when the sounds command can't
        // run, it completes without doing anything.
        if (CurrentSection != NavSection.Sounds || !_soundsViewModel.AutoSortCommand.CanExecute(null))
        {
            return Task.CompletedTask;
        }

        return _soundsViewModel.AutoSortCommand.ExecuteAsync(null);
    }

    private bool CanEject() => !IsEjecting;

    [RelayCommand(CanExecute = nameof(CanEject))]
    private async Task EjectAsync()
    {
        // CurrentDevice is read once so the same device is checked and ejected even if detection
        // reports a change while the dialogs are awaited.
        var device = _deviceDetectionService.CurrentDevice;
        if (device is null)
        {
            return;
        }

        // The checks run in order of severity: an active write blocks the eject outright, a backup
        // copy blocks it next, and only unsaved edits can be overridden by the user.
        if (IsSaving)
        {
            await _dialogs.ShowAlertAsync("Writing to the device", "Something is being written to the device (a save or a restore). Wait for it to finish before ejecting.");
            return;
        }

        if (IsBackupOrRestoreInProgress)
        {
            await _dialogs.ShowAlertAsync("Backup in progress", "A backup is copying files from the device. Wait for it to finish, or cancel it, before ejecting.");
            return;
        }

        // ShowConfirmAsync is only awaited when there are unsaved changes; declining leaves the
        // device connected and nothing changed.
        if (HasUnsavedChanges && !await _dialogs.ShowConfirmAsync(
            "Unsaved changes",
            "You have changes that haven't been saved to the device. Eject anyway and discard them?",
            "Discard and eject",
            true))
        {
            return;
        }

        // The flag goes up before detection stops so the command is disabled for the whole eject,
        // and both are undone in the finally block so a failed or throwing eject still re-enables
        // it and restarts detection.
        IsEjecting = true;
        // Detection is stopped during the eject so the drive disappearing, or briefly reappearing,
        // doesn't fire connect or disconnect events while removal is under way.
        _deviceDetectionService.Stop();
        try
        {
            // Let pending finalizers release any file handles still open on the device before ejecting.
            await Task.Run(() =>
            {
                // Collect, wait for finalizers, then collect again: the second pass reclaims
                // objects whose finalizers just ran. It runs on a worker thread so the UI stays
                // responsive.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            });

            var result = await _deviceEjectService.EjectAsync(device);
            // A failed eject is reported but the device is left as it was; the status fields are
            // only changed by detection events.
            if (!result.Success)
            {
                await _dialogs.ShowAlertAsync("Eject failed", result.ErrorMessage ?? "The device couldn't be ejected.");
            }
        }
        finally
        {
            // Resume watching for devices.
            _deviceDetectionService.Start();
            IsEjecting = false;
        }
    }
}
