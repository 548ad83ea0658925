using System.Text.RegularExpressions;

namespace NorneRa.Core.Sounds;

/// <summary>
/// A sound file name — "NNN description.ext", three digits then one space. The file name carries the
/// number, so moving a sound means renaming the file as well.
/// </summary>
public sealed partial record SoundFileName(int Number, string Name, string Extension)
{
    // Digits, one space, the description, the dot, the extension.
    [GeneratedRegex(@"^(?<num>\d{3}) (?<name>.+)(?<ext>\.[^.\s]+)$")]
    private static partial Regex Pattern();

    /// <summary>
    /// Numbers above 999 format with more than three digits and then no longer match Pattern.
    /// </summary>
    public string FileName => $"{Number:D3} {Name}{Extension}";

    /// <summary>Parses a sound file name — a null result means the name doesn't have the numbered shape.</summary>
    public static bool TryParse(string fileName, out SoundFileName? result)
    {
        // The name group is greedy, so "012 a.b.wav" takes "a.b" as the name and ".wav" as the
        // extension.
        Match match = Pattern().Match(fileName);
        result = match.Success
            ? new SoundFileName(int.Parse(match.Groups["num"].Value), match.Groups["name"].Value, match.Groups["ext"].Value)
            : null;
        return result is not null;
    }

    public SoundFileName WithNumber(int number) => this with { Number = number };

    public override string ToString() => FileName;
}
