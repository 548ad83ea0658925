namespace NorneRa.Core.FoxCast;

/// <summary>
/// A FoxCast wait.
/// </summary>
public enum FoxCastTime
{
    /// <summary>Play as soon as the run becomes active.</summary>
    None,

    /// <summary>Whole seconds.</summary>
    Seconds,

    /// <summary>Whole minutes.</summary>
    Minutes,

    /// <summary>Random whole minutes between the two values given.</summary>
    RandomMinutes
}
