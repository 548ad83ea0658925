using System.Text;
using System.Text.RegularExpressions;

namespace NorneRa.Core.FoxCast;

/// <summary>
/// One command line in an <c>S##</c> .seq script, as two halves: the letter and
/// what follows it. <c>S 07 3</c> is the command S with argument 07 3;
/// for S the second number is how often the sound repeats.
///
/// Commands are split on a space and nothing else; nothing is allowed to
/// mean anything to BelteLix that it doesn't mean to us.
/// </summary>
public sealed record FoxCastLine(string Command, string? Argument, string? Comment = null, string? CommentsBefore = null)
{
    /// <summary>The command that plays a sound.</summary>
    public const string SoundCommand = "S";

    public bool IsSound => string.Equals(Command, SoundCommand, StringComparison.OrdinalIgnoreCase);

    /// <summary>What follows the command letter, split the way BelteLix splits it.</summary>
    public IReadOnlyList<string> Args => Argument is null
        ? Array.Empty<string>()
        : Argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The first argument as a number, or null when there isn't one or
    /// it isn't a number. For S that's the sound's number.
    /// </summary>
    public int? Value => Args.Count > 0 && int.TryParse(Args[0], out var n) ? n : null;

    /// <summary>The sound an S line points at, or null for any other line.</summary>
    public int? SoundNumber => IsSound ? Value : null;

    /// <summary>How often an S line repeats its sound; 1 unless the line says otherwise.</summary>
    public int RepeatCount => IsSound && Args.Count > 1 && int.TryParse(Args[1], out var n) ? n : 1;

    public override string ToString() => Argument is null ? Command : $"{Command} {Argument}";

    /// <summary>
    /// The line as it's written to disk, with its comments reattached.
    /// CRLF rather than LF: a .seq is a DOS file and BelteLix was keyed
    /// on that.
    /// </summary>
    public string ToFileText()
    {
        var text = Comment is null ? ToString() : $"{this} {Comment}";
        // Comments are stored joined with LF and only turned back into CRLF here, so the file gets
        // DOS line endings throughout.
        return CommentsBefore is null ? text : $"{CommentsBefore.Replace("\n", "\r\n")}\r\n{text}";
    }

    /// <summary>A command with integer arguments, for building scripts.</summary>
    public static FoxCastLine Create(string command, params int[] args)
        => new(command.ToUpperInvariant(), args.Length == 0 ? null : string.Join(' ', args));

    /// <summary>An S line for sound <paramref name="number"/>, repeated
    /// <paramref name="times"/> times when that's more than once.</summary>
    public static FoxCastLine Sound(int number, int times = 1)
        => times == 1 ? Create(SoundCommand, number) : Create(SoundCommand, number, times);
}

/// <summary>
/// A line the parser couldn't read. Carried through rather than dropped:
/// a script with a typo in it is one the app still has to be able to
/// open and point at.
/// </summary>
public sealed record FoxCastParseProblem(int LineNumber, string Line, string Message);

/// <summary>
/// A script: the lines in order, with any that wouldn't parse kept
/// alongside them.
/// </summary>
public sealed class FoxCastScript
{
    public List<FoxCastLine> Lines { get; } = new();

    /// <summary>
    /// Lines the parser didn't recognize, by line number.
    /// </summary>
    public List<FoxCastParseProblem> Problems { get; } = new();

    /// <summary>Comment lines at the very end of the file.</summary>
    public string? TrailingComments { get; set; }

    /// <summary>Every sound number some line plays, repeats included.</summary>
    public IEnumerable<int> ReferencedSoundNumbers => Lines.Select(l => l.SoundNumber).OfType<int>();

    /// <summary>The first ending command's index, or -1.</summary>
    public int EndingIndex(FoxCastCommandSet commands) => Lines.FindIndex(l => commands.IsEnding(l.Command));

    /// <summary>Drop everything after the first ending command. False when
    /// there was already nothing there.</summary>
    public bool TrimAfterEnding(FoxCastCommandSet commands)
    {
        var end = EndingIndex(commands);
        // Returns false both when no line ends the script and when the ending command is already
        // the last line.
        if (end < 0 || end == Lines.Count - 1)
            return false;

        Lines.RemoveRange(end + 1, Lines.Count - end - 1);
        return true;
    }

    /// <summary>
    /// Point the script at a different sound anywhere a sound number is
    /// named, keeping each line's repeat count. Lines whose number the
    /// mapping leaves alone are left exactly as they were. Returns
    /// whether anything changed.
    ///
    /// This is what keeps a script matching the layout it travels with:
    /// the same sound can land in a different slot once the sounds
    /// move.
    /// </summary>
    public bool RemapSounds(Func<int, int?> map)
    {
        var changed = false;
        for (var i = 0; i < Lines.Count; i++)
        {
            // A null from the map, or a mapping to the same number, leaves the line exactly as
            // written, spacing and comment included.
            if (Lines[i].SoundNumber is not { } number
                || map(number) is not { } mapped
                || mapped == number)
                continue;

            // Only the first argument is swapped. "07 3" mapped to 12 becomes "12 3", so the
            // repeat count survives.
            var args = Lines[i].Args.Skip(1);
            // The number is written without padding, so 7 becomes "7", not "07".
            Lines[i] = Lines[i] with { Argument = string.Join(' ', args.Prepend(mapped.ToString())) };
            changed = true;
        }
        return changed;
    }
}

/// <summary>
/// Reads and writes <c>S##</c> FoxCast scripts in the shape the device's
/// own files are in (seq/S00 DEFAULT.seq and the rest of seq/):
/// a filename of the sequence's slot number and name, and one command per
/// CRLF-terminated line.
/// </summary>
public static partial class FoxCastFile
{
    // One letter (the command), then the argument: digits in the real
    // scripts, a sound number or filename in the docs' examples, so
    // nothing about the argument is validated here.
    [GeneratedRegex(@"^(?<cmd>[A-Za-z])(?:\s+(?<arg>\S.*))?$")]
    private static partial Regex LinePattern();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>The one filename shape scripts have: <c>S01 Intro.seq</c>.</summary>
    [GeneratedRegex(@"^S(?<slot>\d{2}) (?<name>.+)\.seq$", RegexOptions.IgnoreCase)]
    private static partial Regex FileNamePattern();

    /// <summary>Build a script filename from its two-digit slot and name.</summary>
    public static string FileName(int slot, string name) => $"S{slot:D2} {name}.seq";

    /// <summary>
    /// The script's number and name, from its filename.
    ///
    /// Returns nothing for a file that isn't a script at all, rather than
    /// a wrong number, because callers mostly pass whole directory
    /// listings and there are always other files in those.
    /// </summary>
    public static bool TryParseFileName(string fileName, out int slot, out string name)
    {
        var match = FileNamePattern().Match(fileName);
        // The slot is always two digits here, so int.Parse can't fail once the match has
        // succeeded. -1 and "" are only what a failed match leaves behind.
        slot = match.Success ? int.Parse(match.Groups["slot"].Value) : -1;
        name = match.Success ? match.Groups["name"].Value : "";
        return match.Success;
    }

    /// <summary>
    /// Parse script text. Lines are read leniently (Windows or Unix line
    /// endings both come up), but never silently either: a line that
    /// isn't a command goes into <see cref="FoxCastScript.Problems"/>,
    /// so the Sounds screen can say which line is broken.
    ///
    /// Comments: with <paramref name="allowComments"/> anything from a
    /// <c>;</c> on is a comment. A comment after a command stays with that
    /// command; a whole-line comment is kept ahead of the next command
    /// line that follows it (a run of them attach together), so a
    /// reviewed script's doc lines survive being opened and saved again.
    /// Off by default, because BelteLix itself has no notion of comments
    /// and the device's own scripts don't use them.
    /// </summary>
    public static FoxCastScript Parse(string text, bool allowComments = false)
    {
        var script = new FoxCastScript();
        // Every line ending becomes LF before splitting, so a lone CR from an old Mac file also
        // breaks a line, and problem line numbers count it.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var pending = new List<string>();

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            string? trailingComment = null;

            if (allowComments)
            {
                var semi = line.IndexOf(';');
                if (semi >= 0)
                {
                    // The comment keeps its semicolon, so writing the line back puts the same text
                    // after the command.
                    trailingComment = line[semi..].TrimEnd();
                    line = line[..semi].Trim();

                    // A whole-line comment precedes the next command; a run
                    // of several of them hangs off that command as a block.
                    if (line.Length == 0)
                    {
                        pending.Add(trailingComment);
                        continue;
                    }
                }
            }

            if (line.Length == 0)
                continue;

            var match = LinePattern().Match(line);
            if (!match.Success)
            {
                // The problem keeps the raw, untrimmed line as it is in the file; i + 1 makes the
                // number start from 1.
                script.Problems.Add(new FoxCastParseProblem(i + 1, lines[i], "Unrecognized FoxCast line."));
                continue;
            }

            script.Lines.Add(new FoxCastLine(
                match.Groups["cmd"].Value.ToUpperInvariant(),
                match.Groups["arg"].Success ? Whitespace().Replace(match.Groups["arg"].Value, " ") : null,
                trailingComment,
                pending.Count == 0 ? null : string.Join('\n', pending)));
            pending.Clear();
        }

        // Comments after the last command would otherwise be lost, so they are kept here and
        // written last by Serialize.
        script.TrailingComments = pending.Count == 0 ? null : string.Join('\n', pending);
        return script;
    }

    /// <summary>
    /// Write a script back to text, CRLF and all, comments put back where
    /// they were.
    /// </summary>
    public static string Serialize(FoxCastScript script)
    {
        var builder = new StringBuilder();
        // Each line gets its own CRLF, so the written text always ends with one, even when the
        // script is empty of commands and only trailing comments remain.
        foreach (var line in script.Lines)
            builder.Append(line.ToFileText()).Append("\r\n");

        if (script.TrailingComments is { } trailing)
            builder.Append(trailing.Replace("\n", "\r\n")).Append("\r\n");

        return builder.ToString();
    }
}

/// <summary>
/// A problem the validator found in one sequence, tied to a step when possible.
/// </summary>
public sealed record FoxCastFinding(
    NorneRa.Core.Scanning.IssueSeverity Severity,
    NorneRa.Core.Scanning.IssueCode Code,
    string Message,
    int? StepIndex = null);
