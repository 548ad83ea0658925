using NorneRa.Core.Sounds;

namespace NorneRa.Core.Presentation;

/// <summary>One row of the slot list: a slot number and what it holds.</summary>
/// <param name="Number">The slot number.</param>
/// <param name="Sound">The file in the slot, or null for an empty slot.</param>
/// <param name="SizeBytes">The file's size, when known.</param>
/// <param name="Status">Where the slot stands.</param>
/// <param name="IsNew">The sound is about to be uploaded.</param>
/// <param name="OriginalNumber">The number the sound had before it was moved, or null when it wasn't.</param>
/// <param name="IsRenamed">The sound's name changed in place.</param>
/// <param name="IsDuplicate">Another file carries the same number.</param>
public sealed record SlotRow(
    int Number,
    SoundFileName? Sound,
    long? SizeBytes,
    SlotStatus Status,
    bool IsNew,
    int? OriginalNumber,
    bool IsRenamed,
    bool IsDuplicate)
{
    /// <summary>The sound came here from another slot.</summary>
    public bool IsMoved => OriginalNumber is not null;
}
