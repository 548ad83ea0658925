namespace NorneRa.Core.Devices;

/// <summary>
/// An inclusive channel-number range.
/// </summary>
public sealed record RadioChannelRange(int Min, int Max, int Default)
{
    /// <summary>
    /// Whether <paramref name="channel"/> falls inside this range, inclusive
    /// on both ends.
    /// </summary>
    public bool Contains(int channel)
        => channel >= Min && channel <= Max;

    /// <summary>
    /// Default is left out, so two ranges with the same bounds but different defaults print alike,
    /// e.g. "0-15".
    /// </summary>
    public override string ToString() => $"{Min}-{Max}";

    /// <summary>Channels 0-15, defaulting to 5.</summary>
    public static RadioChannelRange Sixteen { get; } = new(0, 15, 5);

    /// <summary>Channels 1-3, defaulting to 1.</summary>
    public static RadioChannelRange ThreeChannels { get; } = new(1, 3, 1);
}
