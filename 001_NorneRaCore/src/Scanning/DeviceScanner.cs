/*
 * Scan makes one pass over the device's file names and sorts each into the categories file, a
 * FOXCAST sequence file, a leftover save file, a stray text file, an unknown file that is skipped,
 * an unnumbered audio file or a numbered sound. Every check appends to one shared issues list.
 * After that pass the sounds are sorted, duplicate numbers are flagged, and the set of sound
 * numbers is built. ScanCategories and ScanFoxCasts then use that set to check the numbers they
 * reference, so it must be complete before either of them runs.
 */
using NorneRa.Core.Categories;
using NorneRa.Core.Devices;
using NorneRa.Core.Editing;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Naming;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Scanning;

/// <summary>
/// Turns what was read from a device (<see cref="DeviceContents"/>) into a
/// <see cref="DeviceSnapshot"/>: its sounds, categories and FoxCast sequences, and every problem
/// found on the way as a <see cref="DeviceIssue"/>.
/// </summary>
public static class DeviceScanner
{
    /// <summary>Reads the device's files as <paramref name="profile"/> describes them.</summary>
    public static DeviceSnapshot Scan(DeviceProfile profile, DeviceContents contents)
    {
        // This list is shared by Scan and both helpers. Issues appear in the order they are found:
        // file problems first, then duplicate numbers, then category issues, then sequence issues.
        var issues = new List<DeviceIssue>();
        var sounds = new List<SoundFileName>();
        var foxCastNames = new List<string>();

        // The first test a file matches decides what it is. For example, a name that parses as a
        // sequence is kept as a sequence even if the stray-file rule would also match it.
        foreach (var fileName in contents.FileNames)
        {
            var extension = Path.GetExtension(fileName);
            if (profile.SupportsCategories
                && string.Equals(fileName, profile.CategoriesFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            // The slot and name parsed here are discarded. ScanFoxCasts parses the file name again
            // from foxCastNames.
            if (profile.SupportsFoxCast && FoxCastFile.TryParseFileName(fileName, out _, out _))
            {
                foxCastNames.Add(fileName);
                continue;
            }
            if (fileName.StartsWith(SaveExecutor.TempPrefix, StringComparison.Ordinal)
                && extension.Equals(SaveExecutor.TempExtension, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new DeviceIssue(IssueSeverity.Info, IssueCode.LeftoverTempFile,
                    $"\"{fileName}\" was left behind by a save that didn't finish. It can be deleted.", fileName));
                continue;
            }
            if (IsStray(profile, fileName))
            {
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.StrayFileMistaken,
                    $"The {profile.DisplayName} mistakes \"{fileName}\" for a sound. Remove it from the device.", fileName));
                continue;
            }
            // A file whose extension the profile doesn't know as audio is skipped without raising
            // any issue.
            if (!profile.IsKnownAudio(extension))
                continue;
            // An unnumbered audio file is warned about but never added to sounds. Its name
            // therefore counts as no sound number in the category and sequence checks.
            if (!SoundFileName.TryParse(fileName, out var sound))
            {
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.UnnumberedAudioFile,
                    $"\"{fileName}\" doesn't start with a three-digit number and a space, so the {profile.DisplayName} won't play it.",
                    fileName));
                continue;
            }

            // A sound in an unsupported format is still added, so its number counts as present for
            // category and sequence references even though it carries a warning.
            sounds.Add(sound!);
            if (profile.IsUnsupported(extension))
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.UnsupportedFormat,
                    profile.DescribeUnsupported(extension, $"\"{fileName}\""), fileName, sound!.Number));
            if (sound!.Name.Length > profile.MaxSoundNameLength)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.SoundNameTooLong,
                    $"The name of \"{fileName}\" is longer than the {profile.MaxSoundNameLength} characters the {profile.DisplayName} shows.",
                    fileName, sound.Number));
        }

        // Sounds are ordered by number and then by ordinal file name, so files sharing a number
        // sit together in a fixed order. For example, "005 B.wav" comes before "005 a.wav",
        // because 'B' sorts below 'a' ordinally.
        sounds.Sort((a, b) => a.Number != b.Number ? a.Number.CompareTo(b.Number) : string.CompareOrdinal(a.FileName, b.FileName));
        // One Error is raised per shared number, not per file. It is attached to the first file in
        // the sort order above.
        foreach (var shared in sounds.GroupBy(s => s.Number).Where(g => g.Count() > 1))
            issues.Add(new DeviceIssue(IssueSeverity.Error, IssueCode.DuplicateNumber,
                $"{shared.Count()} files share the number {shared.Key:D3}: {string.Join(", ", shared.Select(s => $"\"{s.FileName}\""))}. Rename or remove all but one.",
                shared.First().FileName, shared.Key));

        // Duplicates collapse here, so numbers.Count counts distinct numbers rather than files.
        // The FOXCAST load limit below compares against this count.
        var numbers = sounds.Select(s => s.Number).ToHashSet();
        var categories = ScanCategories(profile, contents, numbers, issues);
        var foxCasts = ScanFoxCasts(profile, contents, foxCastNames, numbers, issues);

        return new DeviceSnapshot
        {
            Profile = profile,
            Sounds = sounds,
            Categories = categories,
            FoxCasts = foxCasts,
            Issues = issues,
            FileSizes = contents.FileSizes ?? new Dictionary<string, long>(),
        };
    }

    /// <summary>A gap in the sound numbers as a sentence, e.g. "Number 005 is empty.".</summary>
    public static string DescribeGap(NumberRange gap) => gap.Count == 1
        ? $"Number {gap.Describe()} is empty."
        : $"Numbers {gap.Describe()} are empty.";

    /// <summary>
    /// What a gap does on the profile's device, as a sentence with a leading space so callers can
    /// append it; empty when a gap does nothing.
    /// </summary>
    public static string GapEffect(DeviceProfile profile) => profile.GapEffect switch
    {
        Devices.GapEffect.ShiftsLaterSounds =>
            $" The {profile.DisplayName} numbers its sounds by position, so every sound after a gap plays under a lower number than the remote shows.",
        Devices.GapEffect.HidesTopSounds =>
            $" The {profile.DisplayName} loses as many sounds from the top of the list as there are empty numbers.",
        Devices.GapEffect.StopsSending =>
            $" The {profile.RemoteName()} stops at the first gap, so the sounds after it can't be played from the remote.",
        _ => "",
    };

    /// <summary>
    /// When the profile has no remote, the plain word "remote" is used, so the StopsSending
    /// sentence reads "The remote stops at the first gap".
    /// </summary>
    private static string RemoteName(this DeviceProfile profile) =>
        profile.Remote == RemoteType.None ? "remote" : profile.Remote.DisplayName();

    private static bool IsStray(DeviceProfile profile, string fileName)
    {
        // Only .txt files can be stray. Under X24Lineage, a name counts as stray when its first
        // eight characters parse as an int, as in "12345678 notes.txt"; int.TryParse also accepts
        // a leading sign or surrounding spaces there.
        if (!Path.GetExtension(fileName).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            return false;
        return profile.StrayFiles switch
        {
            StrayFileRule.AnyTxtFile => true,
            StrayFileRule.X24Lineage => fileName.Length >= 8 && int.TryParse(fileName[..8], out _),
            _ => false,
        };
    }

    private static CategoriesDocument? ScanCategories(
        DeviceProfile profile, DeviceContents contents, HashSet<int> numbers, List<DeviceIssue> issues)
    {
        // A profile without categories gets null and no issue. A profile with categories but no
        // file text gets an Info issue and also null.
        if (!profile.SupportsCategories)
            return null;
        if (contents.CategoriesText is not { } text)
        {
            issues.Add(new DeviceIssue(IssueSeverity.Info, IssueCode.CategoriesFileMissing,
                $"There is no categories file ({profile.CategoriesFileName}), so the remote shows the sounds without categories."));
            return null;
        }

        // Parse problems become warnings, but the parsed document is still checked and returned.
        var document = CategoriesFile.Parse(text);
        var file = profile.CategoriesFileName;
        foreach (var problem in document.Problems)
            issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.CategoriesParseProblem,
                $"Line {problem.LineNumber} (\"{problem.Line.Trim()}\"): {problem.Message}", file));

        // This phrase is built once and is used by both the too-many-categories and the
        // too-many-entries warnings.
        var overflow = profile.CategoryOverflow == CategoryOverflow.DropsWholeList
            ? "the remote drops the whole category list"
            : "the remote ignores the extra ones";
        if (document.Categories.Count > profile.MaxCategories)
            issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.TooManyCategories,
                $"There are {document.Categories.Count} categories, but the remote holds {profile.MaxCategories}; {overflow}.", file));

        // Names are grouped ignoring case, so "Fox" and "fox" count as the same name. The message
        // shows the spelling of the first one in the group.
        foreach (var sameName in document.Categories.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.DuplicateCategoryName,
                $"{sameName.Count()} categories are called \"{sameName.Key}\".", file));

        foreach (var category in document.Categories)
        {
            if (category.Name.Length > profile.MaxCategoryNameLength)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.CategoryNameTooLong,
                    $"The category \"{category.Name}\" is longer than the {profile.MaxCategoryNameLength} characters the remote shows.", file));
            if (!NameRules.StartsWithLetter(category.Name))
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.CategoryNameBadStart,
                    $"The category \"{category.Name}\" doesn't start with a letter, so the remote may read it as a sound number.", file));
            if (category.SoundNumbers.Count == 0)
                issues.Add(new DeviceIssue(IssueSeverity.Info, IssueCode.EmptyCategory,
                    $"The category \"{category.Name}\" has no sounds.", file));
            if (category.SoundNumbers.Count > profile.MaxCategoryEntries)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.TooManyCategoryEntries,
                    $"The category \"{category.Name}\" has {category.SoundNumbers.Count} sounds, but the remote holds {profile.MaxCategoryEntries} a category; {overflow}.", file));

            // Distinct names each missing number once even if it is listed twice. The number is
            // attached to the issue only when exactly one is missing; with several, null is
            // attached.
            var missing = category.SoundNumbers.Where(n => !numbers.Contains(n)).Distinct().ToList();
            if (missing.Count > 0)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.CategoryReferencesMissingSound,
                    $"The category \"{category.Name}\" lists {(missing.Count == 1 ? "a sound" : "sounds")} that {(missing.Count == 1 ? "isn't" : "aren't")} on the device: {IssueGrouping.Preview(missing)}.",
                    file, missing.Count == 1 ? missing[0] : null));

            // This only finds repeats within one category. A number listed in two different
            // categories is not reported here.
            var repeated = category.SoundNumbers.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (repeated.Count > 0)
                issues.Add(new DeviceIssue(IssueSeverity.Info, IssueCode.SoundRepeatedInCategories,
                    $"The category \"{category.Name}\" lists {IssueGrouping.Preview(repeated)} more than once.", file));
        }

        // The unlisted numbers come out in ascending order for the preview. A single unlisted
        // number is attached to the issue, as with missing sounds.
        var listed = document.Categories.SelectMany(c => c.SoundNumbers).ToHashSet();
        var unlisted = numbers.Where(n => !listed.Contains(n)).Order().ToList();
        if (unlisted.Count > 0)
            issues.Add(new DeviceIssue(IssueSeverity.Info, IssueCode.SoundNotInAnyCategory,
                $"{(unlisted.Count == 1 ? "Sound" : $"{unlisted.Count} sounds")} {IssueGrouping.Preview(unlisted)} {(unlisted.Count == 1 ? "is" : "are")} in no category.",
                file, unlisted.Count == 1 ? unlisted[0] : null));

        return document;
    }

    private static List<FoxCastEntry> ScanFoxCasts(DeviceProfile profile, DeviceContents contents,
        List<string> fileNames, HashSet<int> numbers, List<DeviceIssue> issues)
    {
        var entries = new List<FoxCastEntry>();
        if (!profile.SupportsFoxCast)
            return entries;

        // Files are handled in case-insensitive name order. When two files claim the same slot,
        // the one that comes earlier in this order is kept and the later one is reported.
        foreach (var fileName in fileNames.Order(StringComparer.OrdinalIgnoreCase))
        {
            // The result is ignored because Scan only passed names that already parsed.
            FoxCastFile.TryParseFileName(fileName, out var slot, out var name);
            // A sequence with no text is reported and left out, so its slot counts as unused in
            // the duplicate and gap checks.
            if (!contents.FoxCastTexts.TryGetValue(fileName, out var text))
            {
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastParseProblem,
                    $"\"{fileName}\" couldn't be read.", fileName));
                continue;
            }
            // The range check runs before the duplicate check, so an out-of-range file never
            // claims a slot and cannot push out a valid file.
            if (slot >= profile.FoxCastSlotCount)
            {
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastSlotOutOfRange,
                    $"\"{fileName}\" is in slot S{slot:D2}, but the {profile.DisplayName} only reads S00-S{profile.FoxCastSlotCount - 1:D2}.",
                    fileName));
                continue;
            }
            if (entries.FirstOrDefault(e => e.Slot == slot) is { } taken)
            {
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.DuplicateFoxCastSlot,
                    $"\"{fileName}\" and \"{taken.FileName}\" both use slot S{slot:D2}; only \"{taken.FileName}\" is shown.",
                    fileName));
                continue;
            }

            // Whether comments are accepted depends on the profile's FOXCAST command set.
            var script = FoxCastFile.Parse(text, profile.FoxCastCommands.AllowsComments);
            entries.Add(new FoxCastEntry(fileName, slot, script));

            if (name.Length > profile.MaxFoxCastNameLength)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastNameTooLong,
                    $"The name of \"{fileName}\" is longer than the {profile.MaxFoxCastNameLength} characters the {profile.DisplayName} shows.",
                    fileName));
            foreach (var problem in script.Problems)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastParseProblem,
                    $"Line {problem.LineNumber} of \"{fileName}\" (\"{problem.Line.Trim()}\"): {problem.Message}", fileName));
            foreach (var finding in FoxCastValidator.Validate(script, profile.FoxCastCommands))
                issues.Add(new DeviceIssue(finding.Severity, finding.Code, $"\"{fileName}\": {finding.Message}", fileName));

            // Lines without a sound number yield null; OfType<int> drops those. Each missing
            // number is named once.
            var missing = script.Lines.Select(l => l.SoundNumber).OfType<int>().Where(n => !numbers.Contains(n)).Distinct().ToList();
            if (missing.Count > 0)
                issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastReferencesMissingSound,
                    $"\"{fileName}\" plays {(missing.Count == 1 ? "a sound" : "sounds")} that {(missing.Count == 1 ? "isn't" : "aren't")} on the device: {IssueGrouping.Preview(missing)}.",
                    fileName, missing.Count == 1 ? missing[0] : null));
        }

        // This is checked only when at least one sequence was kept; a null limit means the device
        // has no such limit. For example, with a limit of 10 and 11 distinct numbers, the warning
        // is raised.
        if (entries.Count > 0 && profile.FoxCastNeedsAtMostSounds is { } limit && numbers.Count > limit)
            issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastNotLoaded,
                $"The device holds {numbers.Count} sounds. The {profile.DisplayName} only loads its sequences when it holds {limit} or fewer, so they are ignored."));

        // Gaps are computed from the kept slots only, so a skipped or unreadable file leaves a gap
        // in the numbering.
        if (profile.RequiresContiguousSequences
            && FoxCastNotes.FindGaps(entries.Select(e => e.Slot)) is { Count: > 0 } gaps)
            issues.Add(new DeviceIssue(IssueSeverity.Warning, IssueCode.FoxCastSequenceGap,
                FoxCastNotes.GapMessage(profile.DisplayName, gaps)));

        return entries;
    }
}
