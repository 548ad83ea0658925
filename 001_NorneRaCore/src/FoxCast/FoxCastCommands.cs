using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneRa.Core.FoxCast;

/// <summary>
/// One argument of a FOXCAST macro command, with its allowed range.
/// </summary>
/// <param name="Default">The value an optional argument takes when it is left out.</param>
/// <param name="Labels">Names for the argument's values, indexed from Min, such as Off and On.
/// Null when the value is a plain number.</param>
public sealed record FoxCastArgSpec(string Name, int Min, int Max, bool Optional = false, int Default = 0,
    IReadOnlyList<string>? Labels = null)
{
    /// <summary>
    /// Labels are indexed from Min, so with Min 0 the value 2 maps to Labels[2]; values below Min
    /// or past the list give null.
    /// </summary>
    public string? LabelFor(int value) =>
        Labels is not null && value >= Min && value - Min < Labels.Count ? Labels[value - Min] : null;
}

/// <param name="MustFollow">The command this one must come straight after; only other commands
/// that follow the same one may sit between.</param>
/// <param name="Loop">The command's role in a loop.</param>
/// <param name="SecondMustExceedFirst">The second value must be bigger than the first.</param>
public sealed record FoxCastCommandSpec(
    string Letter, string Name, string Description, IReadOnlyList<FoxCastArgSpec> Args,
    bool IsEnding = false, string? MustFollow = null, FoxCastLoopRole Loop = FoxCastLoopRole.None,
    bool SecondMustExceedFirst = false, FoxCastTime Time = FoxCastTime.None)
{
    /// <summary>
    /// Counts every non-optional argument wherever it sits in Args, not only a leading run.
    /// </summary>
    public int RequiredArgCount => Args.Count(a => !a.Optional);
}

/// <summary>
/// One build's commands, and the rules about which may open a macro and which may close
/// it. Validation, chaining and the first-command rules are all read from it.
/// </summary>
public sealed class FoxCastCommandSet
{
    public required IReadOnlyList<FoxCastCommandSpec> Commands { get; init; }
    public required IReadOnlyList<string> AllowedFirstCommands { get; init; }
    public required IReadOnlyList<string> StartWithCommands { get; init; }
    /// <summary>The sound-level command ("volume x"), if the build has one.</summary>
    public string? VolumeCommand { get; init; }
    /// <summary>The program length limit, if the build has one.</summary>
    public int? MaxSteps { get; init; }
    /// <summary>Whether ';' starts a comment.</summary>
    public bool AllowsComments { get; init; }
    /// <summary>The jukebox command, if the build has one.</summary>
    public string? JukeboxCommand { get; init; }

    /// <summary>
    /// The newest step command, before <paramref name="at"/>, that <paramref name="anchor"/>
    /// belongs to — itself, or preceded only by steps whose MustFollow it is. The scan stops
    /// at the first step that is neither, so a later anchor overrides an earlier one.
    /// </summary>
    public int AnchorIndex(IReadOnlyList<string> stepCommands, int at, string anchor)
    {
        // Starts just before at, clamped to the list length, so an at past the end scans the whole
        // list and an at of zero or less finds nothing.
        for (int index = Math.Min(at, stepCommands.Count) - 1; index >= 0; index--)
        {
            if (string.Equals(stepCommands[index], anchor, StringComparison.OrdinalIgnoreCase))
                return index;
            var other = Find(stepCommands[index]);
            // A step whose MustFollow is this anchor is skipped, so an anchor followed by its
            // dependents still counts; a letter Find does not know ends the scan.
            if (other?.MustFollow is { } follows && string.Equals(follows, anchor, StringComparison.OrdinalIgnoreCase))
                continue;
            // Any other step in between ends the scan, so an anchor only counts if nothing
            // unrelated comes after it.
            return -1;
        }
        return -1;
    }

    /// <summary>
    /// Returns the first command whose letter matches ignoring case, so a duplicate letter later in
    /// the list is never found.
    /// </summary>
    public FoxCastCommandSpec? Find(string letter) =>
        Commands.FirstOrDefault(c => string.Equals(c.Letter, letter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An unknown letter counts as not ending.
    /// </summary>
    public bool IsEnding(string letter) => Find(letter)?.IsEnding ?? false;

    /// <summary>An empty command set.</summary>
    public static FoxCastCommandSet None { get; } = new()
    {
        Commands = Array.Empty<FoxCastCommandSpec>(), AllowedFirstCommands = Array.Empty<string>(),
        StartWithCommands = Array.Empty<string>(),
    };
}
