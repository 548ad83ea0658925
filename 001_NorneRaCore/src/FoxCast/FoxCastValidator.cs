/*
 * Validates a parsed sequence against one model's command set and collects every finding instead
 * of stopping at the first problem. Validate works out where execution stops, which is the ending
 * index or the last line when there is none. It then reports problems with the ending, the step
 * count and the first command. Next come argument and placement checks for each line up to that
 * stop, then the loop pairing and volume-before-sound checks. All checks append to one shared
 * list, so findings come out in the order the checks run, not sorted by line, and each carries a
 * zero-based line index or null when it belongs to no single line.
 */
using NorneRa.Core.Scanning;

namespace NorneRa.Core.FoxCast;

/// <summary>
/// Checks a sequence against the command model and returns one finding per real
/// problem. Errors mark a step the unit would reject; warnings mark a step it
/// runs, but not the way it looks.
/// </summary>
public static class FoxCastValidator
{
    public static IReadOnlyList<FoxCastFinding> Validate(FoxCastScript script, FoxCastCommandSet commands)
    {
        var findings = new List<FoxCastFinding>();
        var lines = script.Lines;

        int ending = script.EndingIndex(commands);
        int lastRun = ending >= 0 ? ending : lines.Count - 1;

        if (ending < 0)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Error,
                IssueCode.FoxCastMissingEnding,
                lines.Count == 0
                    ? "The sequence is empty. It needs at least an ending."
                    : $"The sequence has no ending. It must finish with {DescribeEndings(commands)}.",
                null));
        }
        else if (ending < lines.Count - 1)
        {
            // For example, 6 lines with the ending at index 3 gives 6 - 1 - 3 = 2 ignored
            // commands, reported at index 4, the first ignored line.
            int dropped = lines.Count - 1 - ending;
            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastCommandsAfterEnding,
                $"{dropped} command{(dropped == 1 ? "" : "s")} after the ending {(dropped == 1 ? "is" : "are")} ignored by the device.",
                ending + 1));
        }

        // The total includes lines after the ending, and a null MaxSteps skips the check. The last
        // argument tells the message whether the ending itself lies at or past the limit, and the
        // finding points at index max, the first step over it.
        if (commands.MaxSteps is { } max && lines.Count > max)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastTooManySteps,
                FoxCastNotes.TooManyStepsMessage(lines.Count, max, ending >= max),
                max));
        }

        // An empty sequence skips this check because the missing-ending error above already
        // reports it; the first command is matched case-insensitively.
        if (lines.Count > 0 &&
            !commands.AllowedFirstCommands.Contains(lines[0].Command, StringComparer.OrdinalIgnoreCase))
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Error,
                IssueCode.FoxCastBadStart,
                $"The sequence must begin with {DescribeCommands(commands, commands.AllowedFirstCommands)}.",
                0));
        }

        // Lines after the ending get no argument or placement checks, since the device ignores
        // them anyway.
        for (int i = 0; i <= lastRun && i < lines.Count; i++)
        {
            CheckLine(lines[i], i, commands, findings);
            CheckPlacement(lines, i, commands, findings);
        }

        // The loop and volume checks receive lastRun so they leave out the same trailing lines.
        CheckLoops(lines, lastRun, ending, commands, findings);

        CheckVolumeBeforeSound(lines, lastRun, commands, findings);

        return findings;
    }

    /// <summary>
    /// Makes sure loops don't nest and that every loop that opens is closed again.
    /// A loop still open at the ending is reported there; without an ending it is
    /// reported at the line it starts on.
    /// </summary>
    private static void CheckLoops(
        List<FoxCastLine> lines,
        int lastRun,
        int ending,
        FoxCastCommandSet commands,
        List<FoxCastFinding> findings)
    {
        // A model without any loop commands has nothing to check here.

        if (!commands.Commands.Any(c => c.Loop != FoxCastLoopRole.None))
        {
            return;
        }

        // A model that has loop roles but no Start command makes First throw here, while a missing
        // End command only changes the wording to a generic phrase.
        var start = commands.Commands.First(c => c.Loop == FoxCastLoopRole.Start);
        var end = commands.Commands.FirstOrDefault(c => c.Loop == FoxCastLoopRole.End);
        string endName = end is null ? "the loop end" : $"{end.Name} ({end.Letter})";
        // Holds the start index of the loop that is currently open, or -1 when none is; a single
        // slot is enough because nesting is rejected.
        int openAt = -1;

        for (int i = 0; i <= lastRun && i < lines.Count; i++)
        {
            // Commands unknown to the model count as having no loop role, and CheckLine reports
            // them on its own.
            var role = commands.Find(lines[i].Command)?.Loop ?? FoxCastLoopRole.None;

            if (role == FoxCastLoopRole.Start)
            {
                // A nested start is reported but not tracked, so the outer loop stays open; for
                // Start at 0, Start at 2 and End at 4, the error lands at 2 and the loop from 0
                // closes at 4.
                if (openAt >= 0)
                {
                    findings.Add(new FoxCastFinding(
                        IssueSeverity.Error,
                        IssueCode.FoxCastLoopProblem,
                        $"A loop can't start inside another loop. Close the loop that starts at step {openAt + 1} with {endName} first.",
                        i));
                }
                else
                {
                    openAt = i;
                }
            }
            else if (role == FoxCastLoopRole.End)
            {
                if (openAt < 0)
                {
                    findings.Add(new FoxCastFinding(
                        IssueSeverity.Error,
                        IssueCode.FoxCastLoopProblem,
                        $"{endName} has no loop to close. A loop starts with {start.Name} ({start.Letter}).",
                        i));
                }
                else
                {
                    openAt = -1;
                }
            }
            else if (i == ending && openAt >= 0)
            {
                // A loop still open when the sequence ends is reported once,
                // at the ending.

                findings.Add(new FoxCastFinding(
                    IssueSeverity.Error,
                    IssueCode.FoxCastLoopProblem,
                    UnclosedMessage(openAt, endName),
                    i));
                // Returning here skips the report after the loop, so the same open loop is not
                // reported twice.
                return;
            }
        }

        // Otherwise a loop left open is reported where it starts.

        if (openAt >= 0)
        {
            // Reached when there is no ending, or when the ending line itself has a loop role.
            findings.Add(new FoxCastFinding(
                IssueSeverity.Error,
                IssueCode.FoxCastLoopProblem,
                UnclosedMessage(openAt, endName),
                openAt));
        }
    }

    /// <summary>
    /// Step numbers in messages are one-based (openAt + 1), while finding indices stay zero-based.
    /// </summary>
    private static string UnclosedMessage(int openAt, string endName) =>
        $"The loop that starts at step {openAt + 1} is never closed. Add {endName} after the steps it should repeat.";

    private static void CheckLine(FoxCastLine line, int index, FoxCastCommandSet commands, List<FoxCastFinding> findings)
    {
        // A null result means the line's command text matches nothing in this model, and no
        // further checks on the line make sense.
        var spec = commands.Find(line.Command);

        if (spec is null)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Error,
                IssueCode.FoxCastUnknownCommand,
                $"\"{line.Command}\" isn't a command this model understands.",
                index));
            return;
        }

        var args = line.Args;

        // The count check runs before the value checks so that spec.Args[argIndex] below stays in
        // range. Values map to specs by position, so a command with 3 specs and 1 required accepts
        // 1 to 3 values.
        if (args.Count < spec.RequiredArgCount || args.Count > spec.Args.Count)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Error,
                IssueCode.FoxCastBadArguments,
                $"{spec.Name} ({spec.Letter}) {DescribeArity(spec)}.",
                index));
            return;
        }

        for (int argIndex = 0; argIndex < args.Count; argIndex++)
        {
            var argSpec = spec.Args[argIndex];

            // A parse failure moves on to the next value instead of returning, so one line can
            // produce several findings.
            if (!int.TryParse(args[argIndex], out int value))
            {
                findings.Add(new FoxCastFinding(
                    IssueSeverity.Error,
                    IssueCode.FoxCastBadArguments,
                    $"{spec.Name} ({spec.Letter}): \"{args[argIndex]}\" isn't a number.",
                    index));
                continue;
            }

            // Both bounds are inclusive: with Min 1 and Max 10, the values 1 and 10 pass and 11
            // fails.
            if (value < argSpec.Min || value > argSpec.Max)
            {
                findings.Add(new FoxCastFinding(
                    IssueSeverity.Error,
                    IssueCode.FoxCastValueOutOfRange,
                    $"{spec.Name} ({spec.Letter}): {argSpec.Name.ToLowerInvariant()} must be {argSpec.Min}-{argSpec.Max}, not {value}.",
                    index));
            }
        }

        // The first two values are parsed again here. If either fails, the order check is skipped,
        // because that value already has its own error. Equal values count as out of order, so 5
        // then 5 gives a warning.
        if (spec.SecondMustExceedFirst &&
            args.Count >= 2 &&
            int.TryParse(args[0], out int first) &&
            int.TryParse(args[1], out int second) &&
            second <= first)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastValuesOutOfOrder,
                $"{spec.Name} ({spec.Letter}): the second number ({second}) has to be larger than the first ({first}), so the unit ignores this step.",
                index));
        }
    }

    /// <summary>
    /// A linked command works on the step it must follow, and nothing else. One
    /// that doesn't, or one that repeats the same command for that step, is a
    /// step the unit will not act on either way.
    /// </summary>
    private static void CheckPlacement(List<FoxCastLine> lines, int index, FoxCastCommandSet commands, List<FoxCastFinding> findings)
    {
        var spec = commands.Find(lines[index].Command);

        if (spec?.MustFollow is not { } anchor)
        {
            return;
        }

        // The letters cover the whole script, but the anchor search only looks back from the
        // current line.
        var letters = lines.Select(l => l.Command).ToList();
        // A negative result means no anchor was found for this line.
        int anchorAt = commands.AnchorIndex(letters, index, anchor);

        if (anchorAt < 0)
        {
            string anchorName = commands.Find(anchor)?.Name ?? anchor;

            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastMisplacedCommand,
                $"{spec.Name} ({spec.Letter}) only works directly after a {anchorName.ToLowerInvariant()} step. Anywhere else the unit ignores it.",
                index));
            return;
        }

        // Only lines strictly between the anchor and this one are scanned; with the anchor at 2
        // and the current line at 5, indices 3 and 4 are checked for the same letter.
        bool alreadyApplied = letters
            .Skip(anchorAt + 1)
            .Take(index - anchorAt - 1)
            .Any(c => string.Equals(c, spec.Letter, StringComparison.OrdinalIgnoreCase));

        if (alreadyApplied)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastMisplacedCommand,
                $"{spec.Name} ({spec.Letter}) is already set for this sound, so the unit ignores this one.",
                index));
        }
    }

    private static void CheckVolumeBeforeSound(List<FoxCastLine> lines, int lastRun, FoxCastCommandSet commands, List<FoxCastFinding> findings)
    {
        if (commands.VolumeCommand is not { } volume)
        {
            return;
        }

        // Only the first sound matters: once a volume comes before it, later sounds are not
        // checked.
        int firstSound = lines.FindIndex(l => l.IsSound);

        if (firstSound < 0 || firstSound > lastRun)
        {
            return;
        }

        int firstVolume = lines.FindIndex(l => string.Equals(l.Command, volume, StringComparison.OrdinalIgnoreCase));

        // A volume set after the first sound still raises the warning, reported at that sound,
        // because the first sound has already played at volume 0.
        if (firstVolume < 0 || firstVolume > firstSound)
        {
            findings.Add(new FoxCastFinding(
                IssueSeverity.Warning,
                IssueCode.FoxCastSoundBeforeVolume,
                "A sound plays before any volume is set. The unit starts at volume 0, so it will be silent.",
                firstSound));
        }
    }

    /// <summary>
    /// For example, 2 specs with 1 required gives "needs 1 to 2 values", and 1 spec with 1 required
    /// gives "needs 1 value".
    /// </summary>
    private static string DescribeArity(FoxCastCommandSpec spec)
    {
        if (spec.Args.Count == 0)
        {
            return "takes no value";
        }

        if (spec.RequiredArgCount == spec.Args.Count)
        {
            return $"needs {spec.Args.Count} value{(spec.Args.Count == 1 ? "" : "s")}";
        }

        return $"needs {spec.RequiredArgCount} to {spec.Args.Count} values";
    }

    /// <summary>
    /// Lists the letters of every command flagged as an ending, in the model's own order.
    /// </summary>
    private static string DescribeEndings(FoxCastCommandSet commands) =>
        DescribeCommands(commands, commands.Commands.Where(c => c.IsEnding).Select(c => c.Letter).ToList());

    /// <summary>Renders a list of command letters as "Repeat (R) or Quit (Q)".</summary>
    private static string DescribeCommands(FoxCastCommandSet commands, IReadOnlyList<string> letters)
    {
        var named = letters
            .Select(l => commands.Find(l) is { } spec ? $"{spec.Name} ({spec.Letter})" : l)
            .ToList();

        // Three names A, B and C render as "A, B or C", and letters the model doesn't know are
        // shown as given.
        return named.Count switch
        {
            0 => "nothing",
            1 => named[0],
            _ => string.Join(", ", named.Take(named.Count - 1)) + " or " + named[^1],
        };
    }
}
