using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorneRa.Core.Devices;

namespace NorneRa.Core.Backup;

/// <summary>
/// Which files on the device the app manages — the only files a backup copies or a restore
/// touches. Stray files on the card are left alone.
/// </summary>
internal static class ManagedFiles
{
    /// <summary>
    /// Known audio extensions, plus the categories file (whose name the profile knows).
    /// FoxCast profiles also keep their <c>.seq</c> sequences here.
    /// </summary>
    public static bool IsManaged(DeviceProfile profile, string fileName)
    {
        // A name with no extension passes an empty extension here, so the profile decides whether
        // extensionless files count.
        if (profile.IsKnownAudio(Path.GetExtension(fileName)))
            return true;
        if (profile.SupportsCategories
            && string.Equals(fileName, profile.CategoriesFileName, StringComparison.OrdinalIgnoreCase))
            return true;
        return profile.SupportsFoxCast
               && string.Equals(Path.GetExtension(fileName), ".seq", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorted by file name, case-insensitive, so backup and restore walk files in the same order
    /// whatever the directory returns.
    /// </summary>
    public static List<string> Enumerate(DeviceProfile profile, string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => IsManaged(profile, Path.GetFileName(f)))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static long TotalBytes(IEnumerable<string> files)
    {
        // A file that vanishes or can't be read counts as zero bytes rather than failing the
        // total, so the space check can undercount.
        var total = 0L;
        foreach (var f in files)
            try { total += new FileInfo(f).Length; }
            catch (IOException) { }
        return total;
    }

    /// <summary>Free space on the drive holding <paramref name="path"/>, or null if unknown.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            // The full path is resolved first so a relative destination still finds its drive
            // root.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Powers of 1024 with one optional decimal: 1,572,864 bytes shows as "1.5 MB", 1,048,576 as "1
    /// MB", 1023 as "1023 bytes".
    /// </summary>
    public static string FormatBytes(long bytes) =>
        bytes >= 1 << 30 ? $"{bytes / 1073741824.0:0.#} GB"
        : bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.#} MB"
        : bytes >= 1 << 10 ? $"{bytes / 1024.0:0.#} KB"
        : $"{bytes} bytes";
}
