/*
 * Turns paths chosen by the user into SourceFile records for one device profile. ExpandDrop sorts
 * each path into a folder, a loose file or a skip message, and it reads folders through
 * ListFolder. Every file passes through Describe, which derives a display name and marks the file
 * Ready or Unsupported. ToLayoutSound then turns a described file into a LayoutSound, or into a
 * refusal text if the file is unsupported.
 */
using System.Text.RegularExpressions;
using NorneRa.Core.Devices;
using NorneRa.Core.Naming;

namespace NorneRa.Core.Editing;

public static partial class SourceImport
{
    /// <summary>
    /// Matches one to four digits followed by whitespace at the start of the name. For example, "07
    /// Horn" becomes "Horn", but "12345 Horn" does not match and is left unchanged.
    /// </summary>
    [GeneratedRegex(@"^\d{1,4}\s+")]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// Reads only top-level files and drops extensions the profile does not know as audio; the
    /// results are ordered by file name, ignoring case.
    /// </summary>
    public static IReadOnlyList<SourceFile> ListFolder(DeviceProfile profile, string folder)
    {
        return new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => profile.IsKnownAudio(f.Extension))
            .Select(f => Describe(profile, f.FullName, f.Length))
            .OrderBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static DropBatch ExpandDrop(DeviceProfile profile, IEnumerable<string> paths)
    {
        var batch = new DropBatch();
        foreach (var path in paths)
        {
            // Trailing separators are trimmed first, because GetFileName on a path ending in a
            // separator returns an empty string.
            var name = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                                                               System.IO.Path.AltDirectorySeparatorChar));
            if (Directory.Exists(path))
            {
                var files = ListFolder(profile, path);
                // One folder can add two messages: one for having subfolders and one for having no
                // sounds.
                if (Directory.EnumerateDirectories(path).Any())
                    batch.Skipped.Add($"Subfolders inside \"{name}\" were skipped; only the sounds directly in it are used.");
                if (files.Count == 0)
                    batch.Skipped.Add($"The folder \"{name}\" has no sound files.");
                else
                    batch.Folders.Add(new DroppedFolder(path, name, files));
                continue;
            }

            if (!File.Exists(path))
            {
                batch.Skipped.Add($"\"{name}\" couldn't be found.");
                continue;
            }

            var extension = System.IO.Path.GetExtension(path);
            if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
            {
                batch.Skipped.Add($"\"{name}\": .zip files can't be dropped yet. Unzip it first, then drop the folder.");
                continue;
            }
            // Other non-audio files are dropped silently, with no skip message.
            if (!profile.IsKnownAudio(extension)) continue;

            batch.Files.Add(Describe(profile, path, new FileInfo(path).Length));
        }
        return batch;
    }

    public static SourceFile Describe(DeviceProfile profile, string path, long sizeBytes)
    {
        var fileName = System.IO.Path.GetFileName(path);
        var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        var baseName = System.IO.Path.GetFileNameWithoutExtension(path);
        // If stripping the number empties the name, the unstripped base name is sanitized instead.
        var withoutNumber = LeadingNumber().Replace(baseName, "");
        var name = NameRules.SanitizeName(withoutNumber.Length > 0 ? withoutNumber : baseName,
                                          profile.MaxSoundNameLength);
        // Falls back to "Sound" so that no source ends up with an empty name.
        if (name.Length == 0) name = "Sound";

        // Kind depends only on playability, so any extension that is not playable, including one
        // passed in directly, becomes Unsupported.
        var kind = profile.IsPlayable(extension) ? SourceFileKind.Ready : SourceFileKind.Unsupported;
        return new SourceFile(path, fileName, name, extension, sizeBytes, kind);
    }

    public static LayoutSound? ToLayoutSound(DeviceProfile profile, SourceFile file, out string? refusal)
    {
        // The refusal quotes the file name; a .wma file, for example, reads "... doesn't support
        // .wma files ("x.wma")." followed by any hint. A non-null refusal always comes with a null
        // result.
        refusal = file.Kind == SourceFileKind.Unsupported
            ? profile.DescribeUnsupported(file.Extension, $"\"{file.FileName}\"")
            : null;
        return refusal == null
            ? LayoutSound.FromSource(file.Path, file.Name, file.Extension, file.SizeBytes)
            : null;
    }
}
