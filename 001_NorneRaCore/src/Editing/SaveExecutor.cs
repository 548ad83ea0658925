using NorneRa.Core.Devices;
using NorneRa.Core.Scanning;

namespace NorneRa.Core.Editing;

/// <summary>
/// Carries a <see cref="SavePlan"/> out on a device's sounds folder.
/// </summary>
/// <remarks>
/// <para>
/// The order is fixed: deletes first; then every rename of an existing file to a
/// temporary name; then the final renames into place, then copies; then text writes
/// last. Copies and text writes go to a temporary name first and are then moved onto
/// their final name. Temporaries are named
/// <c>~FXL-&lt;session&gt;-&lt;n&gt;.tmp</c>.
/// </para>
/// <para>
/// The save stops at the first step that fails; the steps after it are handed back as
/// not attempted, and a partly written temporary of the failed step is deleted.
/// </para>
/// </remarks>
public static class SaveExecutor
{
    /// <summary>
    /// Prefix for this program's temporary files. The rest of the name is
    /// <c>&lt;session&gt;-&lt;n&gt;</c> — eight hexadecimal digits identifying the save,
    /// dash, then a per-save counter — followed by <see cref="TempExtension"/>.
    /// </summary>
    public const string TempPrefix = "~FXL-";

    /// <inheritdoc cref="TempPrefix"/>
    public const string TempExtension = ".tmp";

    /// <summary>Whether a file name is one of <see cref="SaveExecutor"/>'s temporaries.</summary>
    public static bool IsTempFileName(string fileName) =>
        fileName.StartsWith(TempPrefix, StringComparison.OrdinalIgnoreCase)
        && fileName.EndsWith(TempExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs <paramref name="plan"/> in the device's sounds folder under
    /// <paramref name="rootPath"/>, stopping at the first step that fails.
    /// </summary>
    public static SaveResult Execute(DeviceProfile profile, string rootPath, SavePlan plan,
        IProgress<SaveProgress>? progress = null,
        long? availableFreeBytes = null)
    {
        var folder = DeviceContentsReader.SoundsFolderPath(profile, rootPath);
        var result = new SaveResult();
        var folderMissing = DeviceContentsReader.SoundsFolderIsMissing(profile, rootPath);
        var failure = Preflight(profile, folder, folderMissing, plan, availableFreeBytes);
        if (failure is not null)
        {
            result.Error = failure;
            result.FailedBeforeWriting = true;
            return result;
        }
        // Preflight treats a missing folder as empty, so only plans that put files on the device
        // need it to be created. Deletes and renames can't reach here with a missing folder,
        // because their sources would already have failed the existence check.
        if (folderMissing && (plan.Copies.Count > 0 || plan.TextWrites.Count > 0))
        {
            try { Directory.CreateDirectory(folder); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result.Error = $"Couldn't create the \"{profile.SoundsFolder}\" folder on the " +
                    $"device: {error.Message}";
                result.FailedBeforeWriting = true;
                return result;
            }
        }

        var steps = BuildSteps(folder, plan);
        for (var index = 0; index < steps.Count; index++)
        {
            var (step, run, strands, resolves, partialTemp) = steps[index];
            progress?.Report(new SaveProgress(index, steps.Count, step.Description));
            try
            {
                run();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                result.FailedStep = step;
                result.Error = error.Message;
                // Everything after the failed step is reported as not attempted. Completed steps
                // are not undone.
                result.NotAttempted.AddRange(steps.Skip(index + 1).Select(static s => s.Step));
                // Only copies and text writes set a partial temporary. The deletion is
                // best-effort, so a failure to delete it doesn't hide the original error.
                if (partialTemp is not null)
                    TryDelete(Path.Combine(folder, partialTemp));
                return result;
            }
            result.Completed.Add(step);
            // Stranded only grows for a first-leg rename and shrinks when the matching second leg
            // succeeds. Record equality on (temp, target) is what lets Remove find the entry added
            // earlier.
            if (strands is not null)
                result.Stranded.Add(strands);
            if (resolves is not null)
                result.Stranded.Remove(resolves);
        }
        progress?.Report(new SaveProgress(steps.Count, steps.Count, "Done"));
        return result;
    }

    /// <summary>
    /// <paramref name="Strands"/> names a temporary the step leaves behind until a later
    /// step's <paramref name="Resolves"/> moves it into place.
    /// <paramref name="PartialTemp"/> is deleted when the step fails.
    /// </summary>
    private sealed record PlannedStep(
        SaveStep Step, Action Run, StrandedFile? Strands = null, StrandedFile? Resolves = null,
        string? PartialTemp = null);

    private static List<PlannedStep> BuildSteps(string folder, SavePlan plan)
    {
        // Eight hex digits from a fresh GUID keep this save's temporaries apart from those left by
        // earlier saves. The counter is shared by renames, copies and writes, so no two
        // temporaries in a session collide.
        var session = Guid.NewGuid().ToString("N")[..8];
        var tempIndex = 0;

        string NextTemp() => $"{TempPrefix}{session}-{tempIndex++}{TempExtension}";
        string Path(string name) => System.IO.Path.Combine(folder, name);

        var steps = new List<PlannedStep>();
        // One step per file to delete, in the order the plan lists them.
        foreach (var name in plan.Deletes)
            steps.Add(new PlannedStep(
                new SaveStep(SaveStepKind.Delete, $"Delete \"{name}\""), () => File.Delete(Path(name))));

        // Each rename gets its own temporary before any step is built, so both legs of one rename
        // share the same name. Two renames that swap names, say a→b and b→a, then work: both move
        // aside first, and neither target is taken when the second leg runs.
        var withTemps = plan.Renames.Select(rename => (rename, temp: NextTemp())).ToList();

        // First leg: every rename into its temporary. Nothing frees up a name another
        // step still wants until this leg is whole.
        foreach (var (rename, temp) in withTemps)
        {
            steps.Add(new PlannedStep(
                new SaveStep(SaveStepKind.RenameToTemp, $"Move \"{rename.From}\" aside"),
                () => File.Move(Path(rename.From), Path(temp)),
                Strands: new StrandedFile(temp, rename.To)));
        }

        // Second leg, in the same order as the first. If one of these fails, the earlier steps'
        // temporaries stay in Stranded, and each names the file it was meant to become.
        foreach (var (rename, temp) in withTemps)
        {
            steps.Add(new PlannedStep(
                new SaveStep(SaveStepKind.RenameFromTemp,
                    $"Rename \"{rename.From}\" to \"{rename.To}\""),
                () => File.Move(Path(temp), Path(rename.To)),
                Resolves: new StrandedFile(temp, rename.To)));
        }

        foreach (var copy in plan.Copies)
        {
            var temp = NextTemp();
            steps.Add(new PlannedStep(
                new SaveStep(SaveStepKind.Copy, $"Copy \"{System.IO.Path.GetFileName(copy.SourcePath)}\" as \"{copy.To}\""),
                () =>
                {
                    // Source → temporary → final name: a copy interrupted before the
                    // rename leaves a temporary and nothing on the final name; after,
                    // the file's been moved into place as one directory change.
                    File.Copy(copy.SourcePath, Path(temp));
                    // If this move fails, the temporary is deleted as the step's partial file, so
                    // the final name stays untouched.
                    File.Move(Path(temp), Path(copy.To));
                },
                PartialTemp: temp));
        }

        foreach (var write in plan.TextWrites)
        {
            var temp = NextTemp();
            steps.Add(new PlannedStep(
                new SaveStep(SaveStepKind.WriteText, $"Write \"{write.FileName}\""),
                () =>
                {
                    // Written to a temporary first, then moved onto the name as the
                    // directory spells it.
                    var bytes = DeviceContentsReader.TextEncoding.GetBytes(write.Text);
                    // CreateNew fails rather than overwriting a file already on the temporary
                    // name. WriteThrough and the flush to disk make sure the bytes are on the
                    // device before the move.
                    using (var stream = new FileStream(Path(temp), FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.WriteThrough))
                    {
                        stream.Write(bytes);
                        stream.Flush(flushToDisk: true);
                    }
                    // ExistingNameOr is looked up when the step runs, not when it is planned, so a
                    // file renamed earlier in this save is found under its new spelling. With
                    // overwrite the write replaces an existing file of that name whatever its
                    // case, rather than creating a second entry that differs only in case.
                    File.Move(Path(temp), Path(ExistingNameOr(folder, write.FileName)), overwrite: true);
                },
                PartialTemp: temp));
        }

        return steps;
    }

    /// <summary>
    /// Why this save can't start at all, in plain English, or null when it can.
    /// </summary>
    private static string? Preflight(
        DeviceProfile profile, string folder, bool folderMissing, SavePlan plan, long? availableFreeBytes)
    {
        // A missing folder that the device profile allows is fine. Any other absent folder means
        // the device path itself is gone.
        if (!Directory.Exists(folder) && !folderMissing)
            return $"The device folder \"{folder}\" isn't available. Is the device still connected?";
        // Names are compared ignoring case, matching how the device's file system is treated when
        // renaming and writing.
        var files = new HashSet<string>(
            folderMissing ? Array.Empty<string>() : Directory.EnumerateFiles(folder).Select(Path.GetFileName)!,
            StringComparer.OrdinalIgnoreCase);
        foreach (var name in plan.Deletes.Concat(plan.Renames.Select(r => r.From)))
        {
            if (!files.Contains(name))
                return $"\"{name}\" is no longer on the device. It may have changed since it was scanned; rescan and try again.";
        }
        // A target may reuse a name that this save deletes or renames away, since deletes and the
        // first rename leg run before anything lands on a final name.
        var leaving = new HashSet<string>(plan.Deletes.Concat(plan.Renames.Select(r => r.From)),
            StringComparer.OrdinalIgnoreCase);
        // Targets are only checked against files already on the device. Two entries in the plan
        // aiming at the same name are not detected here.
        foreach (var name in plan.Renames.Select(r => r.To).Concat(plan.Copies.Select(c => c.To)))
        {
            if (files.Contains(name) && !leaving.Contains(name))
                return $"\"{name}\" already exists on the device and isn't part of this save. Rescan and try again.";
        }
        // A write that must be new may not replace a file this save isn't moving.
        foreach (var write in plan.TextWrites.Where(w => w.MustBeNew))
        {
            if (files.Contains(write.FileName) && !leaving.Contains(write.FileName))
                return $"\"{write.FileName}\" already exists on the device and isn't part of this save. Rescan and try again.";
        }
        long needed = 0;
        foreach (var copy in plan.Copies)
        {
            if (!File.Exists(copy.SourcePath))
                return $"The source file \"{copy.SourcePath}\" is missing.";
            var extension = Path.GetExtension(copy.To);
            if (!profile.IsPlayable(extension))
                return profile.DescribeUnsupported(extension, $"\"{copy.To}\"");
            // Only copy sizes count toward the needed space. Text writes and renames are ignored.
            // When no free-space figure is given, the check is skipped.
            needed += new FileInfo(copy.SourcePath).Length;
        }
        if (availableFreeBytes is { } free && needed > free)
            return $"Not enough space on the device: the new sounds need {needed:N0} bytes and {free:N0} are free.";
        return null;
    }

    /// <summary>
    /// The name as the directory spells it, when a file matching
    /// <paramref name="fileName"/> ignoring case exists; otherwise
    /// <paramref name="fileName"/> itself.
    /// </summary>
    private static string ExistingNameOr(string folder, string fileName) =>
        Directory.EnumerateFiles(folder).Select(Path.GetFileName)
            .FirstOrDefault(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase))
        ?? fileName;

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
