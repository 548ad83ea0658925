using System.Linq;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Naming;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>The FoxCast slots and commands of a <see cref="DeviceLayout"/>.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>
    /// Every slot the profile defines, and what's in each.
    /// </summary>
    public IReadOnlyList<LayoutSequence?> Sequences => _sequences;

    /// <summary>The sequences loaded from the card that no longer sit in a slot.</summary>
    internal IEnumerable<LayoutSequence> RemovedSequences =>
        _loadedSequences.Where(s => !_sequences.Contains(s));

    private void LoadSequences()
    {
        // Profiles without FoxCast get no slots, so every file read from the card becomes
        // unmanaged.
        _sequences = new LayoutSequence?[Profile.SupportsFoxCast ? Profile.FoxCastSlotCount : 0];
        var unmanaged = new List<FoxCastEntry>();
        foreach (var group in Snapshot.FoxCasts.GroupBy(e => e.Slot))
        {
            // Files past the profile's slots, or several sharing a slot, are kept aside as
            // unmanaged and never parsed into steps.
            if (group.Key >= _sequences.Length || group.Count() > 1)
            {
                unmanaged.AddRange(group);
                continue;
            }

            var entry = group.Single();
            // The parse result is discarded, so name is whatever TryParseFileName outputs, even
            // when the name doesn't parse.
            FoxCastFile.TryParseFileName(entry.FileName, out _, out var name);
            var sequence = new LayoutSequence(name, entry.FileName, entry.Slot, entry.Script);
            foreach (var line in entry.Script.Lines)
                sequence.Steps.Add(StepFor(line));
            _sequences[entry.Slot] = sequence;
            _loadedSequences.Add(sequence);
        }
        UnmanagedSequences = unmanaged;
    }

    private LayoutStep StepFor(FoxCastLine line)
    {
        if (line.SoundNumber is not { } number)
            return new LayoutStep(line.Command, line.Argument, null, null, line.Comment, line.CommentsBefore);
        // The first argument is the sound number; any other arguments are kept together as the
        // step's argument.
        var argument = line.Args.Count > 1 ? string.Join(' ', line.Args.Skip(1)) : null;
        var reference = RefFor(number);
        return new LayoutStep(line.Command, argument, reference.Sound, reference.DanglingNumber, line.Comment, line.CommentsBefore);
    }

    internal FoxCastLine? LineFor(LayoutStep step)
    {
        if (!step.IsSoundStep)
            return new FoxCastLine(step.Command, step.Argument, step.Comment, step.CommentsBefore);
        // A sound plays by the slot it sits in; one taken off the menu keeps the number it was
        // read from.
        var number = step.Sound is { } sound ? (NumberOf(sound) ?? sound.OriginalNumber) : step.DanglingNumber;
        // A sound step with no number to write is dropped; LinesOf skips the null.
        return number is { } n
            ? new FoxCastLine(step.Command, step.Argument is null ? n.ToString() : $"{n} {step.Argument}",
                step.Comment, step.CommentsBefore)
            : null;
    }

    internal List<FoxCastLine> LinesOf(LayoutSequence sequence) =>
        sequence.Steps.Select(LineFor).OfType<FoxCastLine>().ToList();

    /// <summary>The FoxCast problems the validator finds in a sequence.</summary>
    public IReadOnlyList<FoxCastFinding> Validate(LayoutSequence sequence)
    {
        var script = new FoxCastScript();
        script.Lines.AddRange(LinesOf(sequence));
        // Validated from the lines that would be written, so slots moved since loading are checked
        // as they are now.
        return FoxCastValidator.Validate(script, Profile.FoxCastCommands);
    }

    /// <summary>
    /// Whether a sequence slot needs rewriting. A sequence the device had and that hasn't been
    /// touched since doesn't.
    /// </summary>
    public bool HasChanges(int slot)
    {
        if (SequenceAt(slot) is not { } sequence)
            return false;
        // Checked before the script comparison, so a moved or renamed sequence counts as changed
        // even with identical lines.
        if (sequence.IsNew || sequence.OriginalSlot != slot || sequence.Name != sequence.OriginalName)
            return true;
        // A sequence that isn't new is taken to keep its loaded script. Line equality depends on
        // how FoxCastLine compares.
        return !LinesOf(sequence).SequenceEqual(sequence.OriginalScript!.Lines);
    }

    /// <summary>The file name a sequence slot will have once exported; empty if the slot is empty.</summary>
    public string FileNameOf(int slot) =>
        _sequences[slot] is { } sequence ? FoxCastFile.FileName(slot, sequence.Name) : "";

    /// <summary>The ranges of sequence numbers that are free.</summary>
    public IReadOnlyList<NumberRange> SequenceGaps =>
        NumberGaps.Find(Enumerable.Range(0, _sequences.Length)
            .Where(i => _sequences[i] is not null || IsSequenceSlotBlocked(i)));

    /// <summary>How many sequences closing the free slots would renumber.</summary>
    public int SequencesMovedByClosingGaps =>
        Enumerable.Range(0, _sequences.Length)
            .Where(i => _sequences[i] is not null)
            .Zip(Enumerable.Range(0, _sequences.Length).Where(i => !IsSequenceSlotBlocked(i)))
            .Count(x => x.First != x.Second);

    /// <summary>
    /// Moves every sequence down over the free slots below it.
    /// </summary>
    public string? CloseSequenceGaps()
    {
        if (SequenceGaps.Count == 0)
            return null;
        // Sequences keep their order and fill the unblocked slots from 0.
        var occupied = _sequences.OfType<LayoutSequence>().ToList();
        Array.Clear(_sequences);
        // Zip stops at the shorter list; there are never more managed sequences than unblocked
        // slots, since none can be placed on a blocked one.
        foreach (var (sequence, slot) in occupied.Zip(FreeSequenceSlotsFromStart()))
            _sequences[slot] = sequence;
        IsDirty = true;
        return null;
    }

    private IEnumerable<int> FreeSequenceSlotsFromStart() =>
        Enumerable.Range(0, _sequences.Length).Where(i => !IsSequenceSlotBlocked(i));

    /// <summary>
    /// The file names of the sequences that play a sound, including files this app doesn't
    /// manage that use its original number. Empty if none.
    /// </summary>
    public IReadOnlyList<string> FoxCastUsersOf(LayoutSound sound)
    {
        var users = new List<string>();
        for (var slot = 0; slot < _sequences.Length; slot++)
        {
            if (_sequences[slot] is { } sequence && sequence.Steps.Any(s => ReferenceEquals(s.Sound, sound)))
                users.Add(FileNameOf(slot));
        }
        // Unmanaged files are matched by the sound's original number only, so a new sound never
        // matches them.
        if (sound.OriginalNumber is { } number)
            users.AddRange(UnmanagedSequences.Where(e => e.Script.ReferencedSoundNumbers.Contains(number)).Select(e => e.FileName));
        return users;
    }
}
