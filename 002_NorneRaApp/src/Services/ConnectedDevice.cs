using NorneRa.Core.Devices;

namespace NorneRa.App.Services;

/// <summary>
/// A plugged-in device: its profile, where its drive is mounted and how big the drive is.
/// </summary>
public sealed class ConnectedDevice(DeviceProfile profile, string rootPath, DriveInfo drive, string? unitId)
{
    /// <summary>The profile whose volume label the drive carries.</summary>
    public DeviceProfile Profile { get; } = profile;

    /// <summary>The drive's root folder.</summary>
    public string RootPath { get; } = rootPath;

    /// <summary>The serial after the volume label ("X24 0042" gives "0042"), or null when the label has none.</summary>
    public string? UnitId { get; } = unitId;

    /// <summary>The drive's size, read when it was detected.</summary>
    public long TotalBytes { get; } = ReadOrZero(() => drive.TotalSize);

    /// <summary>The drive's free space, read afresh each time.</summary>
    public long FreeBytes => ReadOrZero(() => drive.AvailableFreeSpace);

    private static long ReadOrZero(Func<long> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }
}
