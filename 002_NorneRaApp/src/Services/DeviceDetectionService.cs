using Avalonia;
using Avalonia.Threading;
using NorneRa.Core.Devices;
using NorneRa.Core.Tx1000;

namespace NorneRa.App.Services;

/// <summary>
/// Polls the OS's ready drives and matches each volume label against the device profiles; a
/// TX1000 label is the remote. When NORNERA_DRIVES is set, its folders (separated by the path
/// separator) stand in for the drive list, each a drive labelled with the folder's name.
/// Events are raised on the UI thread when the app runs one.
/// </summary>
public sealed class DeviceDetectionService : IDeviceDetectionService, IDisposable
{
    /// <summary>The environment variable naming stand-in drive folders.</summary>
    public const string DrivesVariable = "NORNERA_DRIVES";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly string? _standInDrives;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private bool _running;

    /// <param name="standInDrives">Folders standing in for the drive list; NORNERA_DRIVES when null.</param>
    public DeviceDetectionService(string? standInDrives = null)
    {
        _standInDrives = standInDrives ?? Environment.GetEnvironmentVariable(DrivesVariable);
        _timer = new Timer(_ => Poll());
    }

    public ConnectedDevice? CurrentDevice { get; private set; }
    public RemoteDrive? CurrentRemote { get; private set; }

    public event EventHandler<ConnectedDevice>? DeviceConnected;
    public event EventHandler? DeviceDisconnected;
    public event EventHandler<RemoteDrive>? Tx1000RemoteConnected;

    /// <summary>Starts polling, with a first look right away.</summary>
    public void Start()
    {
        lock (_gate) _running = true;
        _timer.Change(TimeSpan.Zero, Interval);
    }

    /// <summary>Stops polling; what is connected stays as it was until the next start.</summary>
    public void Stop()
    {
        lock (_gate) _running = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void Dispose() => _timer.Dispose();

    private void Poll()
    {
        ConnectedDevice? device = null;
        RemoteDrive? remote = null;
        foreach (var (root, label, drive) in ListDrives())
        {
            if (remote is null && Tx1000Update.IsRemoteLabel(label))
                remote = new RemoteDrive(root);
            // The first device, unless the one already connected is still there: that one stays.
            else if (DeviceProfiles.All.FirstOrDefault(p => p.MatchesVolumeLabel(label)) is { } profile
                     && (device is null || (root == CurrentDevice?.RootPath && profile == CurrentDevice.Profile)))
                device = new ConnectedDevice(profile, root, drive, UnitIdOf(profile, label!));
        }

        if (Application.Current is null) Apply(device, remote);
        else Dispatcher.UIThread.Post(() => Apply(device, remote));
    }

    private void Apply(ConnectedDevice? device, RemoteDrive? remote)
    {
        lock (_gate)
        {
            if (!_running) return;

            if (CurrentDevice is { } current
                && (device is null || device.RootPath != current.RootPath || device.Profile != current.Profile))
            {
                CurrentDevice = null;
                DeviceDisconnected?.Invoke(this, EventArgs.Empty);
            }
            if (CurrentDevice is null && device is not null)
            {
                CurrentDevice = device;
                DeviceConnected?.Invoke(this, device);
            }

            if (remote?.RootPath != CurrentRemote?.RootPath)
            {
                CurrentRemote = remote;
                if (remote is not null) Tx1000RemoteConnected?.Invoke(this, remote);
            }
        }
    }

    // The serial is whatever follows the three-letter label and its space.
    private static string? UnitIdOf(DeviceProfile profile, string label)
    {
        var value = label.Trim();
        return profile.MatchesVolumeLabelExactly(value) ? null : value[(DeviceProfile.SerialLabelLength + 1)..].Trim();
    }

    private IEnumerable<(string Root, string? Label, DriveInfo Drive)> ListDrives()
    {
        if (_standInDrives is not null)
        {
            foreach (var folder in _standInDrives.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                var root = Path.GetFullPath(folder);
                if (Directory.Exists(root))
                    yield return (root, Path.GetFileName(Path.TrimEndingDirectorySeparator(root)), new DriveInfo(root));
            }
            yield break;
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            string? label;
            try
            {
                if (!drive.IsReady) continue;
                // Windows reports the label itself; macOS and Linux mount a stick under a folder
                // named after its label.
                label = OperatingSystem.IsWindows()
                    ? drive.VolumeLabel
                    : Path.GetFileName(Path.TrimEndingDirectorySeparator(drive.RootDirectory.FullName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            yield return (drive.RootDirectory.FullName, label, drive);
        }
    }
}
