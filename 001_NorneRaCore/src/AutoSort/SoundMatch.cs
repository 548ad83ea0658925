namespace NorneRa.Core.AutoSort;

/// <summary>
/// Outcome of matching a device sound name against the library.
/// </summary>
public enum SoundMatchKind
{
    /// <summary>Exactly one library entry matched.</summary>
    Matched,

    /// <summary>Exactly one library entry matched through the fuzzy token tier.</summary>
    Fuzzy,

    /// <summary>No library entry matched within the fuzzy threshold.</summary>
    Unmatched,

    /// <summary>Several library entries tied at best score; never auto-routed.</summary>
    Ambiguous,
}

/// <summary>
/// Result of matching a device sound name against the library index.
/// </summary>
public sealed record SoundMatch(
    SoundMatchKind Kind,
    string Category = "",
    string SubCategory = "",
    string? SimilarTo = null)
{
    /// <summary>Shared singleton for a name with no confident library match.</summary>
    public static SoundMatch Unmatched { get; } = new(SoundMatchKind.Unmatched);

    /// <summary>Shared singleton for a name that matched more than one entry.</summary>
    public static SoundMatch Ambiguous { get; } = new(SoundMatchKind.Ambiguous);

    /// <summary>True when a destination was resolved.</summary>
    public bool IsMatched => Kind is SoundMatchKind.Matched or SoundMatchKind.Fuzzy;
}
