namespace NorneRa.Core.Categories;

/// <summary>
/// One named category playlist: a category name and the ordered list of
/// sound numbers that fire under it.
/// </summary>
/// <remarks>
/// <para>
/// Identity is positional per the legacy format — the Nth non-empty
/// non-numeric category name read from the file is category N, with
/// duplicates fine and no enforcement against more than 25.
/// </para>
/// <para>
/// 000 entries are legitimate here and are kept as ordinary entries.
/// </para>
/// </remarks>
public sealed class Category(string name, IEnumerable<int>? soundNumbers = null)
{
    /// <summary>
    /// Set freely; nothing here trims it or enforces the remote's name length.
    /// </summary>
    public string Name { get; set; } = name;

    /// <summary>
    /// Ordered sound numbers for this category, one per line in the source
    /// file, as authored.
    /// </summary>
    public List<int> SoundNumbers { get; } = soundNumbers?.ToList() ?? [];
}

/// <summary>
/// A single malformed-or-unparsed line surfaced to the Categories editor,
/// collected rather than failing a whole file load over one bad line.
/// </summary>
public sealed record CategoriesParseProblem(int LineNumber, string Line, string Message);

/// <summary>
/// A parsed category file.
/// </summary>
public sealed class CategoriesDocument
{
    /// <summary>
    /// The categories, in file order. A 000 line inside one of them stays a
    /// genuine entry.
    /// </summary>
    public List<Category> Categories { get; } = [];

    /// <summary>
    /// Sound numbers appearing BEFORE the first category name. Not mapped to
    /// any category; preserved so a load→save round-trip doesn't silently
    /// delete them.
    /// </summary>
    public List<int> UncategorizedLeadingNumbers { get; } = [];

    /// <summary>
    /// Lines that were present but didn't parse cleanly. Surfaced for
    /// display; parsing of the rest of the file continues regardless.
    /// </summary>
    public List<CategoriesParseProblem> Problems { get; } = [];
}
