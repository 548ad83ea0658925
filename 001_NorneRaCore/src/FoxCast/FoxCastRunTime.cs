using NorneRa.Core.Audio;
using NorneRa.Core.Editing;

namespace NorneRa.Core.FoxCast;

/// <summary>
/// How long a FoxCast script plays, worked out from its commands and
/// sound lengths. Works for half a script, for an empty script
/// (everything zero, which is a valid answer rather than an error),
/// and for scripts that aren't valid yet.
/// </summary>
public sealed record RunTime(TimeSpan Shortest, TimeSpan Longest, int UnknownSounds, RunEnding Ending)
{
    /// <summary>True when the length depends on a random draw.</summary>
    public bool IsRange => Shortest != Longest;

    /// <summary>
    /// A sentence for a person rather than a number to format: what
    /// the time is, how sure we are of it, and what ends the run.
    /// </summary>
    public string Describe()
    {
        // Unknown sounds are left out rather than guessed, so the total is a floor, not an
        // estimate.
        var lead = UnknownSounds > 0 ? "At least" : "About";

        var length = IsRange
            ? $"{SoundLength.Format(Shortest)} to {SoundLength.Format(Longest)}"
            : SoundLength.Format(Shortest);

        var text = Ending switch
        {
            RunEnding.Once => $"{lead} {length} in all",
            RunEnding.Repeats => $"{lead} {length} per pass, then it repeats",
            _ => $"{lead} {length} so far (no ending yet)"
        };

        if (UnknownSounds > 0)
        {
            // Singular and plural wording differs only in grammar, and the count is never zero
            // here.
            text += UnknownSounds == 1
                ? ". One sound's length couldn't be read, so it isn't counted"
                : $". {UnknownSounds} sounds' lengths couldn't be read, so they aren't counted";
        }

        return text;
    }
}

/// <summary>
/// Works out how long a script plays. Walks the same command structure
/// the rules check use, so a loop terminator in there is what closes a
/// loop here too, and a script that trips one of those rules still gets
/// given a time -- because BelteLix runs the script either way.
///
/// Anything that doesn't fit is left out rather than guessed at, so two
/// answers split by meaning: <c>Shortest</c>/<c>Longest</c> are the
/// judged lengths, and <c>UnknownSounds</c> is how much couldn't be
/// judged.
/// </summary>
public static class FoxCastRunTime
{
    private const string RepeatCommand = "R";

    /// <param name="commands">The set the script was read against.</param>
    /// <param name="steps">The script, in file order. Sound steps hold their sound, so a sound moved to another slot is still timed.</param>
    /// <param name="lengthOf">How long a sound lasts, or null when its file can't be read or decoded.</param>
    public static RunTime Estimate(
        FoxCastCommandSet commands,
        IEnumerable<LayoutStep> steps,
        Func<LayoutSound, TimeSpan?> lengthOf)
    {
        // Both totals start at zero, so an empty script or one that is all comments yields a zero
        // length with Shortest equal to Longest, and Describe then reads it as a single value
        // rather than a range.
        TimeSpan shortest = default, longest = default;
        void Add(TimeSpan low, TimeSpan high)
        {
            shortest += low;
            longest += high;
        }

        var unknown = 0;
        var ending = RunEnding.None;
        var inLoop = false;
        var loopLength = TimeSpan.Zero;

        foreach (var step in steps)
        {
            if (step.IsSoundStep)
            {
                // A sound inside a loop is covered by the loop's own
                // length, so it isn't added to the total on its own.
                if (inLoop || step.Sound is not { } sound)
                    continue;

                if (lengthOf(sound) is { } length)
                    Add(length * step.Times, length * step.Times);
                else
                    unknown++;
                continue;
            }

            // A command the set doesn't know is skipped, so a typo costs no time and doesn't stop
            // the walk.
            var spec = commands.Find(step.Command);
            if (spec is null)
                continue;

            if (spec.IsEnding)
            {
                ending = string.Equals(spec.Letter, RepeatCommand, StringComparison.OrdinalIgnoreCase)
                    ? RunEnding.Repeats
                    : RunEnding.Once;
                // Nothing after the first ending command is counted, matching TrimAfterEnding,
                // which drops those lines.
                break;
            }

            var values = Values(step);
            if (spec.Loop == FoxCastLoopRole.Start)
            {
                if (!inLoop && values.Length > 0)
                {
                    inLoop = true;
                    // The loop's first number is read as minutes for the whole loop, so "10"
                    // prices the loop at ten minutes no matter what sounds or waits sit inside it.
                    // A second loop start inside an open loop is ignored and the first length
                    // stands.
                    loopLength = TimeSpan.FromMinutes(values[0]);
                }
                continue;
            }

            if (spec.Loop == FoxCastLoopRole.End)
            {
                // A loop end before any loop start doesn't change the length.
                if (inLoop)
                {
                    Add(loopLength, loopLength);
                    inLoop = false;
                }
                continue;
            }

            // Waits inside a loop are already covered by the loop's own minutes, and a timed
            // command with no number gives no length to add.
            if (inLoop || values.Length == 0)
                continue;

            switch (spec.Time)
            {
                case FoxCastTime.Seconds:
                    Add(TimeSpan.FromSeconds(values[0]), TimeSpan.FromSeconds(values[0]));
                    break;
                case FoxCastTime.Minutes:
                    Add(TimeSpan.FromMinutes(values[0]), TimeSpan.FromMinutes(values[0]));
                    break;
                case FoxCastTime.RandomMinutes:
                    // A random wait with only one number adds nothing. The two bounds may come in
                    // either order: "9 3" and "3 9" both give 3 to 9 minutes.
                    if (values.Length > 1)
                        Add(TimeSpan.FromMinutes(Math.Min(values[0], values[1])),
                            TimeSpan.FromMinutes(Math.Max(values[0], values[1])));
                    break;
            }
        }

        // A loop with no end at all: price it once.
        if (inLoop)
            Add(loopLength, loopLength);

        return new RunTime(shortest, longest, unknown, ending);
    }

    private static int[] Values(LayoutStep step)
    {
        // Numbers are read only up to the first word that isn't one: "5 x 7" gives [5], and "x 5"
        // gives an empty array.
        return (step.Argument ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => int.TryParse(v, out var n) ? n : (int?)null)
            .TakeWhile(n => n is not null)
            .Select(n => n!.Value)
            .ToArray();
    }
}
