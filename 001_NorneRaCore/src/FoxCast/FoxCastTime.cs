namespace NorneRa.Core.FoxCast;

/// <summary>
/// A FoxCast wait.
/// </summary>
public enum FoxCastTime
{
    /// <summary>The command takes no time.</summary>
    None,

    /// <summary>Whole seconds.</summary>
    Seconds,

    /// <summary>Whole minutes.</summary>
    Minutes,

    /// <summary>Random whole minutes between the two values given.</summary>
    RandomMinutes
}
