namespace NorneRa.Core.AutoSort;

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

    /// <summary>True when a library sound was matched (Exact or Similar).</summary>
    public bool IsMatched => Kind is SoundMatchKind.Exact or SoundMatchKind.Similar;
}
