/*
 * Copies the app-managed files from a device's sounds folder into a backup folder on the computer,
 * optionally nested under the device model and a timestamp. Run computes the folder, lists the
 * files through ManagedFiles, refuses up front if the destination lacks space, then copies one
 * file at a time while reporting progress and collecting per-file failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NorneRa.Core.Devices;
using NorneRa.Core.Scanning;

namespace NorneRa.Core.Backup;

public static class DeviceBackup
{
    /// <summary>
    /// Minute resolution: two backups started in the same minute share one folder, and the second
    /// overwrites same-named files because the copy uses overwrite: true.
    /// </summary>
    public const string TimestampFormat = "yyyy-MM-dd_HH-mm";

    /// <summary>Where the backup copy lands.</summary>
    public static string BackupFolder(
        DeviceProfile profile, string destinationRoot, bool includeModelAndTimestamp, DateTime now) =>
        includeModelAndTimestamp
            ? Path.Combine(destinationRoot, profile.Model.ToString(), now.ToString(TimestampFormat))
            : destinationRoot;

    public static BackupResult Run(
        DeviceProfile profile,
        string deviceRoot,
        string destinationRoot,
        bool includeModelAndTimestamp,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<DateTime>? now = null,
        long? destinationFreeBytes = null)
    {
        var folder = BackupFolder(profile, destinationRoot, includeModelAndTimestamp, (now ?? (() => DateTime.Now))());
        // The sounds subfolder is added only in the nested layout, so the backup mirrors the
        // device's own layout; the result still reports the outer folder.
        var target = includeModelAndTimestamp && !string.IsNullOrEmpty(profile.SoundsFolder)
            ? Path.Combine(folder, profile.SoundsFolder) : folder;

        List<string> files;
        try
        {
            // A missing sounds folder is not an error: the list is empty, nothing is copied and
            // the result carries no failures.
            files = DeviceContentsReader.SoundsFolderIsMissing(profile, deviceRoot)
                ? [] : ManagedFiles.Enumerate(profile, DeviceContentsReader.SoundsFolderPath(profile, deviceRoot));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new BackupResult(folder, 0, [$"Couldn't read the device: {ex.Message}"], false);
        }

        var needed = ManagedFiles.TotalBytes(files);
        // A null free-space figure means unknown, and the check is skipped.
        if ((destinationFreeBytes ?? ManagedFiles.FreeBytes(destinationRoot)) is { } free && needed > free)
            return new BackupResult(folder, 0,
                [$"Not enough free space at the destination: this needs {ManagedFiles.FormatBytes(needed)}, but only {ManagedFiles.FormatBytes(free)} is available."],
                false);

        var failures = new List<string>();
        var copied = 0;
        for (var i = 0; i < files.Count; i++)
        {
            // Checked before each file, so a cancel returns the count copied so far with the last
            // flag set to true.
            if (cancellationToken.IsCancellationRequested)
                return new BackupResult(folder, copied, failures, true);

            var from = files[i];
            try
            {
                // Created inside the loop, so an empty file list leaves no folder behind.
                Directory.CreateDirectory(target);
                File.Copy(from, Path.Combine(target, Path.GetFileName(from)), overwrite: true);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add($"{Path.GetFileName(from)}: {ex.Message}");
            }
            // The percentage is integer division and is reported even when the copy failed; with
            // three files it reads 33, 66, then 100.
            progress?.Report(new BackupProgress((i + 1) * 100 / files.Count, Path.GetFileName(from)));
        }
        return new BackupResult(folder, copied, failures, false);
    }
}
