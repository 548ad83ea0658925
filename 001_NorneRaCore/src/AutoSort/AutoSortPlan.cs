using System.Collections.Generic;
using NorneRa.Core.Editing;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// One category of a plan and the sounds it is to hold.
/// </summary>
public sealed record PlannedCategory(
    string Name,
    IReadOnlyList<LayoutSound> Sounds);

/// <summary>
/// A fuzzy suggestion the planner made: the sound, the name it was matched against, and the
/// category it was given.
/// </summary>
public sealed record SimilarMatch(LayoutSound Sound, string MatchedName, string CategoryName);

/// <summary>
/// The arrangement AutoSort settles on for the user's sounds.
/// </summary>
public sealed class AutoSortPlan
{
    /// <summary>The categories this plan needs, in display order.</summary>
    public required IReadOnlyList<PlannedCategory> Categories { get; init; }

    /// <summary>The number of sounds the plan covers.</summary>
    public required int TotalSounds { get; init; }

    /// <summary>
    /// These counts must be set. GuessedCount below is not required and stays 0 unless given.
    /// </summary>
    public required int ExactCount { get; init; }
    public required int SimilarCount { get; init; }
    /// <summary>
    /// UnsortedCount adds this to UnmatchedCount, so a sound counted here must not also be counted
    /// as unmatched.
    /// </summary>
    public required int AmbiguousCount { get; init; }

    /// <summary>How many sounds the library didn't know were given a home by the animal word in
    /// their name.</summary>
    public int GuessedCount { get; init; }
    /// <summary>
    /// For example, 3 ambiguous plus 2 unmatched gives an UnsortedCount of 5.
    /// </summary>
    public required int UnmatchedCount { get; init; }

    /// <summary>The sounds that were ambiguous or matched nothing and are left where they are.</summary>
    public int UnsortedCount => AmbiguousCount + UnmatchedCount;

    /// <summary>One entry per fuzzy match.</summary>
    public required IReadOnlyList<SimilarMatch> SimilarMatches { get; init; }

    /// <summary>The merges the plan had to make for the categories to fit. Empty when
    /// everything fit as it was.</summary>
    public required IReadOnlyList<string> Merges { get; init; }

    /// <summary>
    /// Whether there are still more categories than the device holds after every possible merge.
    /// </summary>
    public required bool CouldNotFit { get; init; }

    /// <summary>Warnings gathered while planning.</summary>
    public required IReadOnlyList<string> Warnings { get; init; }
}
