using NorneRa.Core.Sounds;

namespace NorneRa.Core.Presentation;

/// <summary>One line of a category: the sound number it lists and what stands behind it.</summary>
/// <param name="Number">The sound number the category lists, or -1 when it is unknown.</param>
/// <param name="IsMissing">No sound on the device (or in the layout) carries the number.</param>
/// <param name="IsNew">The sound is about to be uploaded.</param>
/// <param name="Status">The status of the slot behind the number.</param>
/// <param name="IsDuplicate">Several files carry the number.</param>
/// <param name="Sound">The sound behind the number, or null when it is missing.</param>
public sealed record CategoryEntry(
    int Number,
    bool IsMissing,
    bool IsNew,
    SlotStatus Status,
    bool IsDuplicate,
    SoundFileName? Sound);
