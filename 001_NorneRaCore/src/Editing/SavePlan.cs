/*
 * SavePlan.Build turns an edited DeviceLayout into plain lists of deletes, renames, copies and
 * text writes, plus user-facing warnings, without touching the drive. It first walks the sound
 * slots to decide copies, renames and which card files are kept, then deletes every scanned sound
 * that was not kept. Next it builds a map from each old sound number to its new number, or null
 * when the sound goes. Category and FOXCAST planning then use the layout and that map to add
 * rewrites, renames, deletes and warnings, and the gap and emptied checks add warnings last.
 */
using NorneRa.Core.Categories;
using NorneRa.Core.Devices;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>
/// Describes what saving would do, as data, so it can be shown, warned about and tested without
/// touching a drive.
/// </summary>
public sealed class SavePlan
{
    /// <summary>Files to delete from the card: sounds that are not kept and sequences that were removed.</summary>
    public List<string> Deletes { get; } = new();

    /// <summary>Files to rename.</summary>
    public List<FileRename> Renames { get; } = new();

    /// <summary>New audio to copy onto the card.</summary>
    public List<FileCopy> Copies { get; } = new();

    /// <summary>Text files to write: the categories file and sequences.</summary>
    public List<TextFileWrite> TextWrites { get; } = new();

    /// <summary>
    /// Warnings are never steps, so IsEmpty ignores them: a plan holding only warnings still counts
    /// as empty.
    /// </summary>
    public List<string> Warnings { get; } = new();

    public bool IsEmpty =>
        Deletes.Count == 0 && Renames.Count == 0 && Copies.Count == 0 && TextWrites.Count == 0;

    public static SavePlan Build(DeviceLayout layout)
    {
        var plan = new SavePlan();
        DeviceSnapshot snapshot = layout.Snapshot;

        // Ordinal comparison: a kept name must match the scanned file name exactly, including
        // case, or the original file is deleted below.
        var kept = new HashSet<string>(StringComparer.Ordinal);

        for (int position = 0; position < layout.Slots.Count; position++)
        {
            // An empty slot plans nothing; its number simply stays free on the card.
            if (layout.Slots[position] is not { } sound)
            {
                continue;
            }
            // D3 is a minimum width, so position 7 with name "Bark" and extension ".wav" gives
            // "007 Bark.wav", while position 1234 gives "1234 Bark.wav".
            string target = $"{position:D3} {sound.Name}{sound.Extension}";

            // A copied sound is never added to kept, so it cannot protect any scanned file from
            // deletion.
            if (sound.SourcePath is { } source)
            {
                // New audio, copied in from its source.
                plan.Copies.Add(new FileCopy(source, target));
            }
            else
            {
                kept.Add(sound.OriginalFileName);
                // Ordinal, so a change of case alone, such as "007 bark.wav" to "007 Bark.wav",
                // still plans a rename.
                if (!string.Equals(sound.OriginalFileName, target, StringComparison.Ordinal))
                {
                    plan.Renames.Add(new FileRename(sound.OriginalFileName, target));
                }
            }
        }

        // Deletes come from the snapshot, so only files that were scanned as sounds can be deleted
        // here.
        plan.Deletes.AddRange(snapshot.Sounds.Select(s => s.FileName).Where(f => !kept.Contains(f)));

        // Every number on the card starts as removed (null); numbers that were never on the card
        // get no key at all.
        var numberMap = new Dictionary<int, int?>();
        foreach (SoundFileName sound in snapshot.Sounds)
        {
            numberMap[sound.Number] = null;
        }
        // Surviving sounds overwrite their old number with the new one, so if 004 moves to slot 2
        // and 005 is dropped, the map holds 4→2 and 5→null.
        foreach (LayoutSound sound in layout.Slots.OfType<LayoutSound>().Where(s => s.OriginalNumber != null))
        {
            numberMap[sound.OriginalNumber!.Value] = layout.NumberOf(sound);
        }

        // Runs after numberMap is filled, because unmanaged sequences are remapped through it;
        // warnings appear in the order of these calls.
        PlanCategories(layout, plan);
        PlanFoxCasts(layout, numberMap, plan);
        PlanGapWarning(layout, plan);
        PlanEmptiedWarning(layout, plan);

        return plan;
    }

    private static void PlanEmptiedWarning(DeviceLayout layout, SavePlan plan)
    {
        // All is true for an empty slot list too, so a layout with no slots at all also warns,
        // provided the card had sounds.
        if (layout.Snapshot.Sounds.Count > 0 && layout.Slots.All(s => s == null))
        {
            plan.Warnings.Add(
                $"This save removes every sound from the {layout.Profile.DisplayName}. "
                + "If you may want them back, make a backup first on the Backup screen (a backup copies what is on the device now).");
        }
    }

    /// <summary>
    /// Names gaps before saving. A gap that is already on the card stays quiet: the user has chosen
    /// the numbers. It is the gap that this save would create that is worth saying something about.
    /// </summary>
    private static void PlanGapWarning(DeviceLayout layout, SavePlan plan)
    {
        if (layout.Profile.AllowsGaps)
        {
            return;
        }
        IReadOnlyList<NumberRange> gaps = layout.Gaps;
        // The order of ranges matters to SequenceEqual; only a gap pattern differing from the one
        // on the card is worth a warning.
        if (gaps.Count == 0 || gaps.SequenceEqual(layout.OriginalGaps))
        {
            return;
        }

        // One gap covering one number reads as "number"; a single two-number gap or several gaps
        // read as "numbers".
        bool singular = gaps.Count == 1 && gaps[0].Count == 1;
        plan.Warnings.Add(
            $"The {layout.Profile.DisplayName} works best with no gaps in the sound numbers. "
            + $"After this save, {(singular ? "number" : "numbers")} {NumberGaps.Describe(gaps)} will be empty."
            + $"{DeviceScanner.GapEffect(layout.Profile)} You can save anyway, or use Close gaps first.");
    }

    /// <summary>
    /// Rewrites the categories file when the numbers it lists change, so each entry follows its
    /// sound as it moves.
    /// </summary>
    private static void PlanCategories(DeviceLayout layout, SavePlan plan)
    {
        // The early return also skips the dangling-entry warnings below.
        if (!layout.HasCategoriesFile)
        {
            return;
        }

        // Each entry resolves to its sound's new number, or, when it names no sound, to the number
        // it held.
        List<int> leadingNumbers = layout.LeadingEntries.Select(entry =>
        {
            LayoutSound? sound = entry.Sound;
            return sound != null ? layout.NumberOf(sound)!.Value : entry.DanglingNumber!.Value;
        }).ToList();

        var categories = layout.Categories
            .Select(c => new Category(c.Name, c.Entries.Select(entry =>
            {
                LayoutSound? sound = entry.Sound;
                return sound != null ? layout.NumberOf(sound)!.Value : entry.DanglingNumber!.Value;
            })))
            .ToList();

        CategoriesDocument? original = layout.Snapshot.Categories;
        // No original document, different leading numbers, a different category count, or any name
        // or number list differing pairwise all mean the file is rewritten; the count check covers
        // what Zip would silently truncate.
        bool changed = original == null
            || !original.UncategorizedLeadingNumbers.SequenceEqual(leadingNumbers)
            || original.Categories.Count != categories.Count
            || !original.Categories.Zip(categories).All(p => p.First.Name == p.Second.Name
                && p.First.SoundNumbers.SequenceEqual(p.Second.SoundNumbers));

        if (changed)
        {
            // MustBeNew is false, so this write may replace the existing categories file.
            plan.TextWrites.Add(new TextFileWrite(
                layout.Profile.CategoriesFileName,
                CategoriesFile.Serialize(categories, leadingNumbers),
                false));

            // Every line counts, duplicates included: 10 leading numbers plus categories of 20 and
            // 30 give 60. The limit is checked only when the file is being rewritten.
            int total = leadingNumbers.Count + categories.Sum(c => c.SoundNumbers.Count);
            if (total > layout.Profile.MaxCategoryEntries)
            {
                string effect = layout.Profile.CategoryOverflow == CategoryOverflow.DropsWholeList
                    ? "the remote will throw away the whole category list"
                    : "the remote will ignore the extras";
                plan.Warnings.Add($"{layout.Profile.CategoriesFileName} will have {total} sound lines; "
                    + $"the {layout.Profile.DisplayName} reads at most {layout.Profile.MaxCategoryEntries} "
                    + $"(a sound listed twice counts twice), so {effect}.");
            }
        }

        // A category entry that named an empty slot will now show whatever sound fills it.
        foreach (CategoryRef entry in layout.LeadingEntries.Concat(layout.Categories.SelectMany(c => c.Entries))
            .Where(e => e.DanglingNumber != null))
        {
            int number = entry.DanglingNumber!.Value;
            // Only in-range numbers whose slot now holds a sound are reported; numbers that stay
            // empty say nothing.
            if (number >= 0 && number < layout.Slots.Count && layout.Slots[number] is { } sound)
            {
                plan.Warnings.Add($"{layout.Profile.CategoriesFileName} lists {number:D3}, "
                    + $"which had no sound; it will now show \"{sound.Name}\".");
            }
        }
    }

    /// <summary>
    /// Rewrites the numbers FOXCAST sequences play. A step that names a sound being removed keeps
    /// playing whatever lands in its slot, so that is said, rather than treating the file as broken.
    /// </summary>
    private static void PlanFoxCasts(DeviceLayout layout, Dictionary<int, int?> numberMap, SavePlan plan)
    {
        PlanSequences(layout, plan);
        PlanUnmanagedSequences(layout, numberMap, plan);
    }

    /// <summary>
    /// The sequences the editor understands, written in its own form.
    ///
    /// A file is only reserialised when something about it changed. Rewriting the rest would
    /// normalise every sequence in the folder on a save that has nothing to do with them.
    /// </summary>
    private static void PlanSequences(DeviceLayout layout, SavePlan plan)
    {
        // Removed sequences are deleted by their original file names, after the sound deletes.
        plan.Deletes.AddRange(layout.RemovedSequences.Select(s => s.OriginalFileName!));

        var played = new List<(string Sequence, List<string> Warnings)>();
        for (int position = 0; position < layout.Sequences.Count; position++)
        {
            if (layout.Sequences[position] is not { } sequence)
            {
                continue;
            }

            string target = FoxCastFile.FileName(position, sequence.Name);
            IReadOnlyList<FoxCastLine> lines = layout.LinesOf(sequence);

            // A new sequence writes to its computed name; an existing one writes to its own file
            // unless its slot or name changed, in which case a rename is planned and the text
            // targets the new name, which the executor's renames reach before its text writes.
            string writeTo = target;
            bool changed;
            if (sequence.OriginalFileName == null)
            {
                changed = true;
            }
            else
            {
                writeTo = sequence.OriginalFileName;
                if (position != sequence.OriginalSlot || sequence.Name != sequence.OriginalName)
                {
                    plan.Renames.Add(new FileRename(sequence.OriginalFileName, target));
                    writeTo = target;
                }
                // Only the lines decide the rewrite, so a pure move or rename does not reserialise
                // the file.
                changed = !lines.SequenceEqual(sequence.OriginalScript!.Lines);
            }

            if (changed)
            {
                var script = new FoxCastScript { TrailingComments = sequence.TrailingComments };
                script.Lines.AddRange(lines);
                // A new sequence's write must not replace a file the save is not moving.
                plan.TextWrites.Add(new TextFileWrite(writeTo, FoxCastFile.Serialize(script), sequence.IsNew));

                if (sequence.UnreadableLineCount > 0)
                {
                    plan.Warnings.Add($"\"{writeTo}\" has {sequence.UnreadableLineCount} line(s) that "
                        + "couldn't be read; they will be dropped when it's saved.");
                }
                if (layout.Validate(sequence).Any(f => f.Severity == IssueSeverity.Error))
                {
                    plan.Warnings.Add($"\"{writeTo}\" isn't a valid sequence, so it may not work on the device.");
                }
            }

            // Sound warnings are gathered whether or not the file is rewritten, since renumbering
            // affects what it plays either way.
            List<string> soundWarnings = SequenceSoundWarnings(layout, sequence, writeTo);
            if (soundWarnings.Count > 0)
            {
                played.Add((writeTo, soundWarnings));
            }
        }

        if (layout.Profile.RequiresContiguousSequences)
        {
            // The gaps in the slots the sequences will hold after the save.
            IReadOnlyList<NumberRange> gapsAfterSave = FoxCastNotes.FindGaps(layout.Sequences
                .Select((s, i) => (s, i)).Where(x => x.s != null).Select(x => x.i));
            // The card's gaps come from original slots of both surviving and removed sequences, so
            // only gaps this save creates or changes trigger a warning.
            IReadOnlyList<NumberRange> gapsOnCard = FoxCastNotes.FindGaps(
                layout.Sequences.Where(s => s?.OriginalSlot != null).Select(s => s!.OriginalSlot!.Value)
                    .Concat(layout.RemovedSequences.Where(s => s.OriginalSlot != null).Select(s => s.OriginalSlot!.Value)));

            if (gapsAfterSave.Count > 0 && !gapsAfterSave.SequenceEqual(gapsOnCard))
            {
                plan.Warnings.Add(FoxCastNotes.GapMessage(layout.Profile.DisplayName, gapsAfterSave));
            }
        }

        // The card must have held at most the limit in distinct numbers before: with a limit of
        // 10, a card of 9 that grows to 12 warns, while one already at 12 does not.
        if (layout.Profile.FoxCastNeedsAtMostSounds is { } limit && layout.Sequences.Any(s => s != null) && layout.SoundCount > limit
            && layout.Snapshot.Sounds.Select(s => s.Number).Distinct().Count() <= limit)
        {
            plan.Warnings.Add($"After this save the card holds {layout.SoundCount} sounds. The "
                + $"{layout.Profile.DisplayName} only loads its sequence when it holds {limit} "
                + "or fewer, so the sequence will be ignored.");
        }
        // More than five affected sequences collapse into one summary naming the first five;
        // otherwise each sequence's own warnings are added.
        if (played.Count > 5)
        {
            plan.Warnings.Add($"{played.Count} FOXCAST sequences play sounds that are being removed ("
                + string.Join(", ", played.Take(5).Select(w => $"\"{w.Sequence}\"")) + ", …). "
                + "Those steps will have no sound, or will play whatever takes their slot.");
        }
        else
        {
            plan.Warnings.AddRange(played.SelectMany(w => w.Warnings));
        }
    }

    /// <summary>Names what a sequence plays that this save removes, and what replaces it.</summary>
    private static List<string> SequenceSoundWarnings(DeviceLayout layout, LayoutSequence sequence, string fileName)
    {
        var warnings = new List<string>();
        // Steps whose sound no longer has a number are listed by their original number, each once.
        List<int> removed = sequence.Steps.Where(s => s.Sound != null && layout.NumberOf(s.Sound) == null)
            .Select(s => s.Sound.OriginalNumber!.Value).Distinct().ToList();
        if (removed.Count > IssueGrouping.CollapseAbove)
        {
            warnings.Add($"\"{fileName}\" plays {removed.Count} sounds that are being removed "
                + $"({IssueGrouping.Preview(removed)}). "
                + "Those steps will have no sound, or will play whatever takes their slot.");
        }
        else
        {
            foreach (int number in removed)
            {
                // The replacement is whatever sound occupies that number's slot after the save, or
                // none when the number lies past the last slot.
                LayoutSound? replacement = number < layout.Slots.Count ? layout.Slots[number] : null;
                warnings.Add(replacement == null
                    ? $"\"{fileName}\" plays sound {number:D3}, which is being removed; that step will have no sound."
                    : $"\"{fileName}\" plays sound {number:D3}, which is being removed; slot {number:D3} will hold "
                        + $"\"{replacement.Name}\", so the sequence will play that instead.");
            }
        }

        // Dangling step numbers are reported only when the slot they name is now filled.
        foreach (int number in sequence.Steps.Select(s => s.DanglingNumber).OfType<int>().Distinct())
        {
            if (number >= 0 && number < layout.Slots.Count && layout.Slots[number] is { } filled)
            {
                warnings.Add($"\"{fileName}\" plays sound {number:D3}, which had no sound; "
                    + $"it will now play \"{filled.Name}\".");
            }
        }
        return warnings;
    }

    private static void PlanUnmanagedSequences(
        DeviceLayout layout, Dictionary<int, int?> numberMap, SavePlan plan)
    {
        foreach (FoxCastEntry sequence in layout.UnmanagedSequences)
        {
            // Serialising and reparsing gives a separate script object, so the remap below changes
            // that object rather than sequence.Script; the profile decides whether comments are
            // parsed.
            FoxCastScript script = FoxCastFile.Parse(
                FoxCastFile.Serialize(sequence.Script), layout.Profile.FoxCastCommands.AllowsComments);

            // Sounds this save removes, found before the numbers are remapped.
            var removed = script.ReferencedSoundNumbers.Distinct()
                .Where(n => numberMap.TryGetValue(n, out int? now) && now == null).ToList();

            // Numbers missing from the map are passed null, like removed ones; the file is
            // rewritten only when RemapSounds returns true.
            if (script.RemapSounds(n => numberMap.TryGetValue(n, out int? now) ? now : null))
            {
                plan.TextWrites.Add(new TextFileWrite(
                    sequence.FileName, FoxCastFile.Serialize(script), false));
            }

            foreach (int number in removed)
            {
                // Same replacement lookup as for managed sequences: the sound now in that slot, if
                // any.
                LayoutSound? replacement = number < layout.Slots.Count ? layout.Slots[number] : null;
                plan.Warnings.Add(replacement == null
                    ? $"\"{sequence.FileName}\" plays sound {number:D3}, which is being removed; that step will have no sound."
                    : $"\"{sequence.FileName}\" plays sound {number:D3}, which is being removed; slot {number:D3} will hold "
                        + $"\"{replacement.Name}\", so the sequence will play that instead.");
            }
        }
    }
}
