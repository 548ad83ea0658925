namespace NorneRa.Core.AutoSort;

/// <summary>
/// How a sound in the folder being sorted was matched to one of the device's sounds.
/// Exact matches are done by device number in the file name; the rest by what the
/// sound's name says.
/// </summary>
public enum SoundMatchKind
{
    /// <summary>The file carries its device number.</summary>
    Exact,

    /// <summary>The same words, written differently - "Vandalism Alarm" and "Vandalism-Alarm".</summary>
    Similar,

    /// <summary>Nothing was matched by name.</summary>
    Guessed,

    /// <summary>Two or more device sounds say the same words.</summary>
    Ambiguous,

    /// <summary>No device sound says these words. Filed under unknowns.</summary>
    Unmatched
}
