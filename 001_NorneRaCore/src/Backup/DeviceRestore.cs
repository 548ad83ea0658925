/*
 * Restores a backup folder onto the device, replacing the app-managed files there. Inspect checks
 * a picked folder and counts its audio, sequence and category contents, and Run calls it before
 * doing anything destructive. Run then checks space and deletes the device's managed files and
 * leftover temp files. Each backup file is copied to a temp name beside its target and moved into
 * place. After clearing has begun, the result always reports the device as changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorneRa.Core.Categories;
using NorneRa.Core.Devices;
using NorneRa.Core.Editing;
using NorneRa.Core.Scanning;

namespace NorneRa.Core.Backup;

public static class DeviceRestore
{
    /// <summary>
    /// The sounds folder inside what the user picked. They may have picked a device-shaped folder
    /// or the Sounds folder itself.
    /// </summary>
    public static string ResolveBackupFolder(DeviceProfile profile, string pickedFolder)
    {
        // The nested sounds folder wins when it exists, so picking either a backup root made by
        // DeviceBackup or its sounds folder restores the same files.
        if (!string.IsNullOrEmpty(profile.SoundsFolder))
        {
            var nested = Path.Combine(pickedFolder, profile.SoundsFolder);
            if (Directory.Exists(nested))
                return nested;
        }
        return pickedFolder;
    }

    public static RestorePreview Inspect(DeviceProfile profile, string deviceRoot, string pickedFolder)
    {
        var source = ResolveBackupFolder(profile, pickedFolder);
        if (!Directory.Exists(source))
            return Invalid("That folder doesn't exist.");
        // SamePath compares full paths case-insensitively with trailing separators trimmed, so
        // "X:\Sounds\" and "x:\sounds" match.
        if (SamePath(source, DeviceContentsReader.SoundsFolderPath(profile, deviceRoot)))
            return Invalid("That's the device itself. Pick a backup folder on your computer.");

        try
        {
            var files = ManagedFiles.Enumerate(profile, source).Select(Path.GetFileName).OfType<string>().ToList();
            var audio = files.Count(n => profile.IsKnownAudio(Path.GetExtension(n)));
            var seqs = files.Count(n => string.Equals(Path.GetExtension(n), ".seq", StringComparison.OrdinalIgnoreCase));
            // The categories count is known only by parsing the file, and only when the profile
            // supports categories.
            var categoriesFileName = profile.SupportsCategories
                ? files.FirstOrDefault(n => string.Equals(n, profile.CategoriesFileName, StringComparison.OrdinalIgnoreCase)) : null;
            var categories = categoriesFileName is null ? 0
                : CategoriesFile.Parse(File.ReadAllText(Path.Combine(source, categoriesFileName), DeviceContentsReader.TextEncoding)).Categories.Count;

            // Any one kind of content makes the folder valid. A folder holding only the categories
            // file passes with zero sounds.
            return audio > 0 || seqs > 0 || categoriesFileName is not null
                ? new RestorePreview(true, audio, categories, seqs, categoriesFileName is not null, null)
                : Invalid($"This folder doesn't look like a backup: no {string.Join(", ", ExpectedContents(profile))} in it.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Invalid($"Couldn't read that folder: {ex.Message}");
        }
    }

    /// <summary>
    /// Feeds only the invalid-folder message, for example "no sounds, &lt;categories file&gt;,
    /// FoxCast sequences in it".
    /// </summary>
    private static IEnumerable<string> ExpectedContents(DeviceProfile profile)
    {
        yield return "sounds";
        if (profile.SupportsCategories) yield return profile.CategoriesFileName;
        if (profile.SupportsFoxCast) yield return "FoxCast sequences";
    }

    private static RestorePreview Invalid(string problem) => new(false, 0, 0, 0, false, problem);

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces everything on the device with the backup. Destructive: the device's managed files
    /// and leftover temp files are deleted before copying.
    /// </summary>
    public static RestoreResult Run(
        DeviceProfile profile,
        string deviceRoot,
        string pickedFolder,
        IProgress<BackupProgress>? progress = null,
        long? deviceFreeBytes = null)
    {
        var soundsRoot = DeviceContentsReader.SoundsFolderPath(profile, deviceRoot);
        var source = ResolveBackupFolder(profile, pickedFolder);
        // The source is resolved again here, and again inside Inspect; both use the same picked
        // folder, so they agree.
        var preview = Inspect(profile, deviceRoot, pickedFolder);
        if (preview is { IsValidBackup: false })
            return new RestoreResult(0, [preview.Problem ?? "That folder can't be restored from."], false);

        List<string> backupFiles, deviceFiles;
        long incoming, freeAfterClearing;
        try
        {
            backupFiles = ManagedFiles.Enumerate(profile, source);
            deviceFiles = Directory.Exists(soundsRoot)
                ? ManagedFiles.Enumerate(profile, soundsRoot) : [];
            // Leftover temp files are added to the deletion list, so failed saves do not linger
            // and their bytes count as space freed.
            deviceFiles.AddRange(Directory.Exists(soundsRoot)
                ? Directory.EnumerateFiles(soundsRoot).Where(f => SaveExecutor.IsTempFileName(Path.GetFileName(f))) : []);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreResult(0, [$"Couldn't read the backup or the device: {ex.Message}"], false);
        }

        incoming = ManagedFiles.TotalBytes(backupFiles);
        if ((deviceFreeBytes ?? ManagedFiles.FreeBytes(deviceRoot)) is { } free)
        {
            // Space that clearing will free counts as available. For example, 100 MB free plus 400
            // MB of device files gives 500 MB, so a 450 MB backup proceeds.
            freeAfterClearing = free + ManagedFiles.TotalBytes(deviceFiles);
            if (incoming > freeAfterClearing)
                return new RestoreResult(0,
                    [$"Not enough space on the device: this restore needs {ManagedFiles.FormatBytes(incoming)}, " +
                     $"but only {ManagedFiles.FormatBytes(freeAfterClearing)} would be available after clearing it."], false);
        }

        progress?.Report(new BackupProgress(0, "Clearing the device…"));
        try
        {
            Directory.CreateDirectory(soundsRoot);
            foreach (var f in deviceFiles)
                File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Some deletions may already have happened, so the device is reported as changed even
            // though nothing was restored.
            return new RestoreResult(0, [$"Couldn't clear the device: {ex.Message}"], true);
        }

        var failures = new List<string>();
        var restored = 0;
        // Per-run id, so this run's temp names never meet orphaned temps from an earlier run.
        var runId = Guid.NewGuid().ToString("N")[..8];
        // There is no cancellation here; once clearing succeeds, every backup file is attempted.
        for (var i = 0; i < backupFiles.Count; i++)
        {
            var from = backupFiles[i];
            var name = Path.GetFileName(from);
            var temp = Path.Combine(soundsRoot, $"{SaveExecutor.TempPrefix}{runId}-{i}{SaveExecutor.TempExtension}");
            try
            {
                File.Copy(from, temp);                      // copy beside the target first —
                File.Move(temp, Path.Combine(soundsRoot, name), overwrite: true);  // same volume, so the move is atomic
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{name}: {ex.Message}");
                // Removing the temp file after a failed copy or move keeps a partial file from
                // lingering under a temp name.
                TryDelete(temp);
            }
            progress?.Report(new BackupProgress((i + 1) * 100 / backupFiles.Count, name));
        }
        // The device is reported as changed even when every copy failed, because it was cleared
        // first.
        return new RestoreResult(restored, failures, true);
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a file that was never created, and other IO errors are
        // swallowed so cleanup cannot mask the recorded failure.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
