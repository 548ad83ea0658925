using NorneRa.Core.FoxCast;
using NorneRa.Core.Naming;

namespace NorneRa.Core.Editing;

/// <summary>The mutating operations on the sequence slots.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>Creates an empty sequence in a free slot.</summary>
    public string? NewSequence(int slot, string name)
    {
        // Sequence slots are reported as S with two digits, for example S03.
        if (!SequenceSlotInRange(slot))
            return $"There's no sequence slot S{slot:D2}.";
        if (_sequences[slot] is not null)
            return $"S{slot:D2} already has a sequence.";
        if (IsSequenceSlotBlocked(slot))
            return $"S{slot:D2} is used by a file this app can't edit.";
        var rejected = NameRules.ValidateTypedName(name, Profile.MaxFoxCastNameLength);
        if (rejected is not null)
            return rejected;
        _sequences[slot] = new LayoutSequence(name, null, null, null);
        IsDirty = true;
        return null;
    }

    public string? RenameSequence(int slot, string newName)
    {
        var sequence = SequenceAt(slot);
        if (sequence is null)
            return "That sequence slot is empty.";
        var rejected = NameRules.ValidateTypedName(newName, Profile.MaxFoxCastNameLength);
        if (rejected is not null)
            return rejected;
        if (sequence.Name != newName)
        {
            sequence.Name = newName;
            IsDirty = true;
        }
        return null;
    }

    public string? RemoveSequence(int slot)
    {
        if (SequenceAt(slot) is null)
            return "That sequence slot is already empty.";
        _sequences[slot] = null;
        IsDirty = true;
        return null;
    }

    /// <summary>Like <see cref="MoveUp"/>, for the sequence slots.</summary>
    public string? MoveSequenceUp(int slot) => SwapSequences(slot, slot - 1);

    public string? MoveSequenceDown(int slot) => SwapSequences(slot, slot + 1);

    private string? SwapSequences(int a, int b)
    {
        if (!SequenceSlotInRange(a) || !SequenceSlotInRange(b))
            return "Already at the edge of the list.";
        if (_sequences[a] is null && _sequences[b] is null)
            return null;
        // Checked after the both-empty case, so swapping into a blocked slot is refused only when
        // a sequence would move.
        if (IsSequenceSlotBlocked(a) || IsSequenceSlotBlocked(b))
            return "That slot is used by a file this app can't edit.";
        (_sequences[a], _sequences[b]) = (_sequences[b], _sequences[a]);
        IsDirty = true;
        return null;
    }

    /// <summary>
    /// Where a new step goes by default: before the ending, or last if there is none.
    /// </summary>
    private int DefaultInsertIndex(LayoutSequence sequence)
    {
        var ending = EndingIndexOf(sequence);
        // Ending index -1 means no ending, so the step goes last.
        return ending < 0 ? sequence.Steps.Count : ending;
    }

    /// <summary>
    /// Every command that could go at <paramref name="index"/> (the default: before the ending).
    /// An empty sequence offers only the commands it may start with.
    /// </summary>
    public IReadOnlyList<FoxCastCommandSpec> AddableCommands(int slot, int? index = null)
    {
        var sequence = SequenceAt(slot);
        if (sequence is null)
            return Array.Empty<FoxCastCommandSpec>();
        var set = Profile.FoxCastCommands;
        // A full sequence offers nothing, because AddStep would refuse any command.
        if (IsFull(sequence))
            return Array.Empty<FoxCastCommandSpec>();
        if (sequence.Steps.Count == 0)
        {
            return set.Commands
                .Where(c => set.StartWithCommands.Contains(c.Letter, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
        // Each command is offered only where AddStep would accept it at that index.
        var at = Math.Clamp(index ?? DefaultInsertIndex(sequence), 0, sequence.Steps.Count);
        return set.Commands.Where(c => PlacementProblem(sequence, at, c.Letter) is null).ToList();
    }

    private bool IsFull(LayoutSequence sequence) =>
        Profile.FoxCastCommands.MaxSteps is { } max && sequence.Steps.Count >= max;

    private string FullMessage() =>
        $"A sequence can have at most {Profile.FoxCastCommands.MaxSteps} steps on the {Profile.DisplayName}; "
        + "the unit ignores any after that.";

    /// <summary>Why <paramref name="command"/> can't start an empty sequence.</summary>
    private string? StartRequirement(LayoutSequence sequence, string command)
    {
        if (sequence.Steps.Count > 0)
            return null;
        var set = Profile.FoxCastCommands;
        // The message lists the allowed commands by name, falling back to the letter when the
        // command set has no spec for it.
        return set.StartWithCommands.Contains(command, StringComparer.OrdinalIgnoreCase)
            ? null
            : $"A sequence has to start with {string.Join(" or ", set.StartWithCommands.Select(l => set.Find(l)?.Name ?? l))}.";
    }

    /// <summary>
    /// Why <paramref name="command"/> can't be placed <paramref name="at"/> in the sequence,
    /// <c>null</c> if it can. Loop starts and ends have to pair up, and a command that acts on
    /// the step before it is only valid directly after such a step, or after others that follow
    /// the same one - but only once per run.
    /// </summary>
    private string? PlacementProblem(LayoutSequence sequence, int at, string command)
    {
        var set = Profile.FoxCastCommands;
        if (LoopPlacementProblem(sequence, at, command) is { } loopProblem)
            return loopProblem;
        var spec = set.Find(command);
        // A command with no spec or no MustFollow has no further placement rule.
        if (spec?.MustFollow is not { } required)
            return null;

        var commands = sequence.Steps.Select(s => s.Command).ToList();
        // An existing run ends where the unit stops reading follower lines.
        var anchor = set.AnchorIndex(commands, at, required);
        // A negative anchor means no step of the required kind leads into position at.
        if (anchor >= 0)
        {
            // Walks the followers after the anchor; a second follower of the same command in one
            // run is refused.
            for (var i = anchor + 1; i < commands.Count; i++)
            {
                if (set.Find(commands[i])?.MustFollow is { } follows
                    && string.Equals(follows, required, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(commands[i], command, StringComparison.OrdinalIgnoreCase))
                        return $"That step already has a {spec.Name}. Change it instead.";
                    continue;
                }
                // The run stops at the first command that doesn't follow the same kind of step.
                break;
            }
            return null;
        }
        return $"{spec.Name} only works directly after a {(set.Find(required)?.Name ?? required).ToLowerInvariant()} step. "
             + "Select one first.";
    }

    private string? LoopPlacementProblem(LayoutSequence sequence, int at, string command)
    {
        var set = Profile.FoxCastCommands;
        if (set.Find(command) is not { Loop: not FoxCastLoopRole.None } spec)
            return null;

        var open = false;
        // Only the steps before at decide whether a loop is open there.
        foreach (var step in sequence.Steps.Take(Math.Min(at, sequence.Steps.Count)))
        {
            switch (set.Find(step.Command)?.Loop)
            {
                case FoxCastLoopRole.Start:
                    open = true;
                    break;
                case FoxCastLoopRole.End:
                    open = false;
                    break;
            }
        }

        // Throws when the command set has no loop start; it is reached only for a command with a
        // loop role.
        var start = set.Commands.First(c => c.Loop == FoxCastLoopRole.Start);
        return spec.Loop switch
        {
            FoxCastLoopRole.Start when open => "A loop can't go inside another loop. Add the loop end first, or pick a spot after it.",
            FoxCastLoopRole.End when !open => $"{spec.Name} only goes after a {start.Name.ToLowerInvariant()} step. Add one first.",
            _ => null,
        };
    }

    /// <summary>
    /// Whether the step at <paramref name="at"/> is a follower still attached to its anchor.
    /// Inserting in the middle of such a run lands the new step after it rather than into it.
    /// </summary>
    private bool IsAttachedFollower(LayoutSequence sequence, int at)
    {
        // The first step can't be a follower, and an index at or past the end means appending.
        if (at <= 0 || at >= sequence.Steps.Count)
            return false;
        if (Profile.FoxCastCommands.Find(sequence.Steps[at].Command)?.MustFollow is not { } required)
            return false;
        return Profile.FoxCastCommands.AnchorIndex(
            sequence.Steps.Select(s => s.Command).ToList(), at, required) >= 0;
    }

    /// <summary>
    /// Adds a step at <paramref name="index"/> (default: before the ending, which stays last);
    /// <paramref name="index"/> is 0 to put it first, or the length to put it last.
    /// </summary>
    public string? AddStep(int slot, LayoutStep step, int? index = null) =>
        AddStep(slot, step, index, out _);

    /// <summary>As <see cref="AddStep(int, LayoutStep, int?)"/>, also reporting the index the step landed at.</summary>
    public string? AddStep(int slot, LayoutStep step, int? index, out int landedAt)
    {
        landedAt = -1;
        if (SequenceAt(slot) is not { } sequence)
            return "That sequence slot is empty.";
        if (StartRequirement(sequence, step.Command) is { } startProblem)
            return startProblem;
        if (IsFull(sequence))
            return FullMessage();
        var at = Math.Clamp(index ?? DefaultInsertIndex(sequence), 0, sequence.Steps.Count);
        // Only non-follower steps skip past an attached run, so they land after it instead of
        // breaking it up.
        if (Profile.FoxCastCommands.Find(step.Command)?.MustFollow == null)
        {
            while (IsAttachedFollower(sequence, at))
                at++;
        }
        // Placement is checked at the adjusted index, the one the step actually lands at.
        if (PlacementProblem(sequence, at, step.Command) is { } problem)
            return problem;
        sequence.Steps.Insert(at, step);
        landedAt = at;
        IsDirty = true;
        return null;
    }

    /// <summary>Removes a step.</summary>
    public string? RemoveStep(int slot, int index)
    {
        if (StepAt(slot, index, out _) is { } problem)
            return problem;
        _sequences[slot]!.Steps.RemoveAt(index);
        IsDirty = true;
        return null;
    }

    /// <summary>Replaces a step's command, sound and argument; its comments are kept unless the new step has its own.</summary>
    public string? ReplaceStep(int slot, int index, LayoutStep step)
    {
        if (StepAt(slot, index, out var existing) is { } problem)
            return problem;
        // A null comment on the new step means keep the old one; an explicit value replaces it.
        step = step with { Comment = step.Comment ?? existing.Comment, CommentsBefore = step.CommentsBefore ?? existing.CommentsBefore };
        // A replacement equal to the existing step leaves the layout clean.
        if (existing != step)
        {
            _sequences[slot]!.Steps[index] = step;
            IsDirty = true;
        }
        return null;
    }

    public string? MoveStepUp(int slot, int index) => MoveStep(slot, index, -1);

    public string? MoveStepDown(int slot, int index) => MoveStep(slot, index, 1);

    private string? MoveStep(int slot, int index, int delta)
    {
        var problem = StepAt(slot, index, out _);
        if (problem is not null)
            return problem;
        var steps = _sequences[slot]!.Steps;
        var target = index + delta;
        if (target < 0 || target >= steps.Count)
            return "Already at the edge of the list.";
        (steps[index], steps[target]) = (steps[target], steps[index]);
        IsDirty = true;
        return null;
    }

    /// <summary>
    /// Gives a sequence its ending: adds one at the end, or replaces the one it has, which keeps
    /// its comments.
    /// </summary>
    public string? SetEnding(int slot, string letter)
    {
        if (SequenceAt(slot) is not { } sequence)
            return "That sequence slot is empty.";
        // Checked before the start rule, so an unknown letter gets this message.
        if (!Profile.FoxCastCommands.IsEnding(letter))
            return $"\"{letter}\" isn't an ending for {Profile.DisplayName}.";
        if (StartRequirement(sequence, letter) is { } startProblem)
            return startProblem;
        var ending = LayoutStep.Of(letter);
        var existing = EndingIndexOf(sequence);
        if (existing < 0)
        {
            // Only adding a new ending counts against the step limit; replacing one keeps the
            // count the same.
            if (IsFull(sequence))
                return FullMessage();
            sequence.Steps.Add(ending);
        }
        else if (string.Equals(sequence.Steps[existing].Command, ending.Command, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        else
        {
            var step = sequence.Steps[existing];
            sequence.Steps[existing] = ending with { Comment = step.Comment, CommentsBefore = step.CommentsBefore };
        }
        IsDirty = true;
        return null;
    }

    /// <summary>Removes anything a sequence lists after its ending.</summary>
    public string? TrimAfterEnding(int slot)
    {
        if (SequenceAt(slot) is not { } sequence)
            return "That sequence slot is empty.";
        var ending = EndingIndexOf(sequence);
        // Steps after the ending are removed only when the ending isn't already last.
        if (ending >= 0 && ending < sequence.Steps.Count - 1)
        {
            sequence.Steps.RemoveRange(ending + 1, sequence.Steps.Count - ending - 1);
            IsDirty = true;
        }
        return null;
    }

    private int EndingIndexOf(LayoutSequence sequence) =>
        sequence.Steps.FindIndex(s => !s.IsSoundStep && Profile.FoxCastCommands.IsEnding(s.Command));

    private bool SequenceSlotInRange(int slot) => slot >= 0 && slot < _sequences.Length;

    /// <summary>
    /// Out-of-range slots read as empty, so callers don't need a separate range check.
    /// </summary>
    private LayoutSequence? SequenceAt(int slot) => SequenceSlotInRange(slot) ? _sequences[slot] : null;

    /// <summary>The sequence at a slot, and the step at an index within it, or a refusal message.</summary>
    private string? StepAt(int slot, int index, out LayoutStep step)
    {
        // step holds null whenever a message is returned; callers read it only on success.
        step = null!;
        if (SequenceAt(slot) is not { } sequence)
            return "That sequence slot is empty.";
        if (index < 0 || index >= sequence.Steps.Count)
            return "That step isn't in the sequence any more.";
        step = sequence.Steps[index];
        return null;
    }
}
