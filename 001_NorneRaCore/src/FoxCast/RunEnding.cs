namespace NorneRa.Core.FoxCast;

/// <summary>
/// How a FoxCast run ends.
/// </summary>
public enum RunEnding
{
    /// <summary>No ending given.</summary>
    None,

    /// <summary>Run once.</summary>
    Once,

    /// <summary>Looping runs.</summary>
    Repeats
}
