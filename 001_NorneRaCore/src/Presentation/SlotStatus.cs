namespace NorneRa.Core.Presentation;

/// <summary>
/// Where a slot stands, in the order a person reads a screen: a number, and whether
/// the sound behind it is there and usable.
/// </summary>
public enum SlotStatus
{
    /// <summary>Nothing in the folder carries the number - a gap on the device.</summary>
    Empty,

    /// <summary>A sound file is there and its format reads.</summary>
    Ok,

    /// <summary>Something carries the number, but it is not a readable sound.</summary>
    Unsupported,

    /// <summary>Two sound files carry the number.</summary>
    DuplicateNumber
}
