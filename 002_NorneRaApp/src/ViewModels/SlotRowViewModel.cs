using NorneRa.App.Utils;
using NorneRa.Core.Presentation;

namespace NorneRa.App.ViewModels;

/// <summary>
/// One row of the slot table — a thin view over the Core's
/// <see cref="SlotRow"/>. Display strings only; every decision (duplicate, move, rename,
/// paired groups) was already made in the Core with Core tests.
/// </summary>
public sealed class SlotRowViewModel
{
    private readonly SlotRow _row;

    public SlotRowViewModel(SlotRow row)
    {
        _row = row;
    }

    public int Number => _row.Number;
    /// <summary>
    /// Zero-padded to three digits, so slot 7 shows as "007".
    /// </summary>
    public string NumberText => _row.Number.ToString("D3");

    public bool IsEmpty => _row.Status == SlotStatus.Empty;
    public bool IsFilled => !IsEmpty;

    /// <summary>
    /// Empty slots show a placeholder name, while the other text columns stay blank.
    /// </summary>
    public string Name => _row.Sound?.Name ?? "Empty";
    /// <summary>
    /// ".wav" becomes "WAV". With no sound, this is an empty string.
    /// </summary>
    public string Format => _row.Sound?.Extension.TrimStart('.').ToUpperInvariant() ?? "";
    public string SizeText => _row.SizeBytes is { } bytes ? ByteSizeFormatter.Format(bytes) : "";
    public string FileName => _row.Sound?.FileName ?? "";

    /// <summary>The status badge, or null for a slot with nothing to flag.
    /// Meaning is always in words, never color alone.</summary>
    public string? BadgeText => _row.Status switch
    {
        SlotStatus.Unsupported => "UNSUPPORTED",
        SlotStatus.DuplicateNumber => "DUPLICATE #",
        _ => null,
    };

    public bool HasBadge => BadgeText != null;

    /// <summary>Another file also carries this number, shown beside a badge that says something else.</summary>
    public bool HasDuplicateBadge => _row.IsDuplicate && _row.Status != SlotStatus.DuplicateNumber;

    public bool IsBadgeError =>
        _row.Status is SlotStatus.Unsupported or SlotStatus.DuplicateNumber;

    public bool IsNew => _row.IsNew;
    public bool IsMoved => _row.IsMoved;
    /// <summary>
    /// An OriginalNumber of 5 gives "was 005". A row with no OriginalNumber gets an empty string.
    /// </summary>
    public string MovedFromText => _row.OriginalNumber is { } orig ? $"was {orig:D3}" : "";
    public bool IsRenamed => _row.IsRenamed;
}
