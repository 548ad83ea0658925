namespace NorneRa.Core.Naming;

/// <summary>
/// The rules for what a sound is called. A sound's name is everything the remote can tell apart about it,
/// so the rules are strict, and every client (the command line and the GUI) checks names against the same rules.
/// </summary>
public static class NameRules
{
    /// <summary>The characters no file system accepts in a name, anywhere: control characters and
    /// <c>" * / : &lt; &gt; ? \ |</c>.</summary>
    public static readonly IReadOnlyList<char> FileSystemForbidden =
    [
        .. Enumerable.Range(0, 32).Select(i => (char)i), '"', '*', '/', ':', '<', '>', '?', '\\', '|',
    ];

    /// <summary>
    /// Stricter than the file-system set, so a name that passes is also accepted on the device.
    /// </summary>
    private static readonly HashSet<char> FileNameDisallowed = [.. FileSystemForbidden, '~', '#', '%', '{', '}', '$', '!', '\'', '@', '`', '='];
    /// <summary>
    /// Typed names also reject '.' and '+', since '+' reads as a space on the remote and '.' would
    /// split off an extension.
    /// </summary>
    private static readonly HashSet<char> TypedNameDisallowed = [.. FileNameDisallowed, '.', '+'];

    /// <summary>Cleans <paramref name="name"/> into something <see cref="SoundFileName.TryParse"/> accepts.</summary>
    public static string SanitizeName(string name, int maxLength)
    {
        // Turned into spaces before filtering so "Red+Fox" becomes "Red Fox" rather than "RedFox".
        var plusAsSpace = new string([.. name.Select(c => c == '+' ? ' ' : c)]); // '+' means a space on the remote
        var clean = new string([.. plusAsSpace.Where(c => !FileNameDisallowed.Contains(c) && c != '.')]);
        clean = CollapseSpaces(clean).Trim();
        // Cut after collapsing so the limit counts final characters; TrimEnd keeps the cut from
        // leaving a trailing space, so the result can be shorter than maxLength.
        return clean.Length > maxLength ? clean[..maxLength].TrimEnd() : clean;
    }

    /// <summary>Cleans <paramref name="name"/> into a category name: disallowed characters are dropped, '+' and '.'
    /// become spaces, a name that doesn't start with a letter gets a "Category " prefix, an empty one becomes
    /// "New Category", and it's capped at <paramref name="maxLength"/> characters.</summary>
    public static string SanitizeCategoryName(string name, int maxLength)
    {
        // Here '.' becomes a space instead of being dropped as in SanitizeName, so "Coyote.Howls"
        // becomes "Coyote Howls".
        var clean = new string([.. name.Select(c => c is '+' or '.' ? ' ' : c).Where(c => !TypedNameDisallowed.Contains(c))]);
        clean = CollapseSpaces(clean).Trim();
        if (clean.Length == 0) clean = "New Category";
        else if (!char.IsLetter(clean[0])) clean = "Category " + clean;
        // The prefix is added before the cap, so with a small maxLength the result can be cut down
        // to the prefix alone.
        return clean.Length > maxLength ? clean[..maxLength].TrimEnd() : clean;
    }

    /// <summary>What's wrong with <paramref name="name"/> as a typed sound name, or null when it's fine.</summary>
    public static string? ValidateTypedName(string name, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Name can't be empty.";
        }
        // Checked before length and characters, so only the first problem found is reported.
        if (name != name.Trim())
        {
            return "Name can't start or end with a space.";
        }
        if (name.Length > maxLength)
        {
            return $"Name can't be longer than {maxLength} characters.";
        }
        var disallowed = name.Where(TypedNameDisallowed.Contains).Distinct().ToList();
        if (disallowed.Count > 0)
        {
            return "Name can't contain " + string.Join(" ", disallowed.Select(Describe)) + ".";
        }
        // All digits is refused; a name like "7a" still passes this rule.
        if (name.All(char.IsAsciiDigit))
        {
            return "Name can't be only digits.";
        }
        return null;
    }

    /// <summary>What's wrong with <paramref name="name"/> as a category name (e.g. typed by hand), or null when
    /// it's fine: the typed-name rules plus: it has to start with a letter, or the remote reads it as a sound
    /// number.</summary>
    public static string? ValidateCategoryName(string name, int maxLength)
    {
        var problem = ValidateTypedName(name, maxLength);
        if (problem is not null)
        {
            return problem;
        }
        if (!StartsWithLetter(name))
        {
            return "A category name has to start with a letter (the remote would read it as a sound number).";
        }
        return null;
    }

    /// <summary>True when <paramref name="name"/> would be read by the remote as a category rather than a sound.</summary>
    public static bool StartsWithLetter(string name) => name.Length > 0 && char.IsLetter(name[0]);

    private static string CollapseSpaces(string value)
    {
        // A single Replace leaves runs of three or more as doubles ("   " becomes "  "), so it
        // repeats until none remain.
        while (value.Contains("  "))
        {
            value = value.Replace("  ", " ");
        }
        return value;
    }

    /// <summary>
    /// Control characters are given by code because they can't be shown inside quotes.
    /// </summary>
    private static string Describe(char c) => c < 0x20 ? $"control character {(int)c}" : $"'{c}'";
}
