namespace NorneRa.Core.Devices;

/// <summary>
/// Removes the sidecar files a Mac leaves on a stick: "._name" resource forks, ".DS_Store",
/// and the ".Spotlight-V100", ".Trashes", ".fseventsd" and ".TemporaryItems" folders. The device
/// would otherwise see them as files it doesn't know.
/// </summary>
public static class MacOsMetadataCleaner
{
    private static readonly string[] Folders = [".Spotlight-V100", ".Trashes", ".fseventsd", ".TemporaryItems"];

    /// <summary>Deletes the Mac sidecar files under <paramref name="root"/>; a file that can't be
    /// deleted is left where it is.</summary>
    public static void Clean(string root)
    {
        foreach (var folder in Folders.Select(f => Path.Combine(root, f)).Where(Directory.Exists))
            TryDelete(() => Directory.Delete(folder, recursive: true));
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file);
            if (name.StartsWith("._", StringComparison.Ordinal) || name == ".DS_Store")
                TryDelete(() => File.Delete(file));
        }
    }

    private static void TryDelete(Action delete)
    {
        try { delete(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
