using NorneRa.Core.Devices;

namespace NorneRa.Core.Scanning;

/// <summary>Reads the texts a scan needs from a folder on disk — the
/// <see cref="DeviceContents"/> step on its own.</summary>
public static class DeviceContentsReader
{
    /// <summary>What the text files on a device are written in: Latin-1.</summary>
    public static readonly System.Text.Encoding TextEncoding = System.Text.Encoding.Latin1;

    /// <summary>The folder that holds a device's files: the device's own folder
    /// when its profile doesn't name a subfolder
    /// (<see cref="DeviceProfile.SoundsFolder"/>), otherwise the named one under
    /// it.</summary>
    public static string SoundsFolderPath(DeviceProfile profile, string rootPath)
        => string.IsNullOrEmpty(profile.SoundsFolder)
            ? rootPath
            : Path.Combine(rootPath, profile.SoundsFolder);

    /// <summary>True when the profile expects a named subfolder that isn't there.</summary>
    public static bool SoundsFolderIsMissing(DeviceProfile profile, string rootPath)
        => !string.IsNullOrEmpty(profile.SoundsFolder)
            && Directory.Exists(rootPath)
            && !Directory.Exists(SoundsFolderPath(profile, rootPath));

    /// <summary>Read the files the scanner needs from the folder that holds a
    /// device's files — its root, or, on a device whose profile names one, its
    /// sounds subfolder (<see cref="SoundsFolderPath"/>).  Missing
    /// files read as null.</summary>
    public static DeviceContents Read(DeviceProfile profile, string rootPath)
    {
        // A configured subfolder that isn't there reads as an empty device.
        if (SoundsFolderIsMissing(profile, rootPath))
            return new DeviceContents([], null, new Dictionary<string, string>(), new Dictionary<string, long>());
        // Reached when the folder exists or no subfolder is configured; a missing root folder
        // makes the enumeration throw.
        string folder = SoundsFolderPath(profile, rootPath);
        // Only top-level files are listed; subfolders are not searched. Names keep the order the
        // file system returns.
        var entries = new DirectoryInfo(folder).EnumerateFiles().ToList();
        var names = entries.Select(f => f.Name).ToList();
        // Names are grouped without regard to case, so two files differing only in case share one
        // key and the first one's size wins. This stops ToDictionary from throwing on such
        // duplicates.
        var fileSizes = entries
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Length, StringComparer.OrdinalIgnoreCase);

        // The categories file is matched without regard to case and the first match is taken; when
        // none matches, the text is null.
        string? categories = profile.SupportsCategories
            ? names.FirstOrDefault(n => string.Equals(n, profile.CategoriesFileName, StringComparison.OrdinalIgnoreCase))
            : null;
        string? categoriesText = categories is null
            ? null
            : File.ReadAllText(Path.Combine(folder, categories), TextEncoding);

        // Every file whose name parses as a FoxCast file is read in full. The dictionary keys keep
        // the exact case, so names differing only in case get separate entries.
        Dictionary<string, string> foxCastTexts = profile.SupportsFoxCast
            ? names.Where(n => NorneRa.Core.FoxCast.FoxCastFile.TryParseFileName(n, out _, out _))
                .ToDictionary(n => n, n => File.ReadAllText(Path.Combine(folder, n), TextEncoding))
            : new Dictionary<string, string>();

        // FileNames keeps every file, including ones the scanner may flag as foreign.
        return new DeviceContents(names, categoriesText, foxCastTexts, fileSizes);
    }
}
