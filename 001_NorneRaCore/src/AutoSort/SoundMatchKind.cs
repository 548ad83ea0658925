namespace NorneRa.Core.AutoSort;

/// <summary>
/// How one of the device's sounds was matched to the sound library, by what the sound's
/// name says.
/// </summary>
public enum SoundMatchKind
{
    /// <summary>The name is a library sound's name, written the library's way or clipped.</summary>
    Exact,

    /// <summary>The same words, written differently - "Vandalism Alarm" and "Vandalism-Alarm".</summary>
    Similar,

    /// <summary>No library sound matched; the family was guessed from an animal word in the name.</summary>
    Guessed,

    /// <summary>The name matches library sounds in two or more places.</summary>
    Ambiguous,

    /// <summary>No library sound says these words. Filed under Unsorted.</summary>
    Unmatched
}
