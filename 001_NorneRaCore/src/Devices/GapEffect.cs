namespace NorneRa.Core.Devices;

/// <summary>What a gap in the sound numbers does on a device.</summary>
public enum GapEffect
{
    /// <summary>
    /// Values follow declaration order; reordering changes their numbers.
    /// </summary>
    None,
    ShiftsLaterSounds,
    HidesTopSounds,
    StopsSending
}
