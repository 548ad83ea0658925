using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.Core.Editing;
using NorneRa.Core.Presentation;

namespace NorneRa.App.ViewModels;

/// One category node in the tree.
/// Expanding it shows a table of its slots with numbers and sound names.
public partial class CategoryNodeViewModel : ViewModelBase
{
    public CategoryNodeViewModel(CategoryNode node)
    {
        Name = node.Name;
        IsLeadingGroup = node.IsLeadingGroup;
        Source = node.Source;
        // Each entry gets its zero-based position in node.Entries as Index and a back reference to
        // this node.
        Entries = node.Entries
            .Select((e, i) => new CategoryEntryViewModel(e, this, i))
            .ToList();
        // Both counts are taken once here; the node keeps no link to later changes in the entries,
        // so a changed category needs a new node.
        MissingCount = Entries.Count(e => e.IsMissing);
        // A slot counts once even if it is both unsupported and a duplicate, since the count is of
        // rows with a status badge.
        ProblemCount = Entries.Count(e => e.HasBadge);
    }

    public string Name { get; }

    public bool IsLeadingGroup { get; }

    public LayoutCategory Source { get; }
    public IReadOnlyList<CategoryEntryViewModel> Entries { get; }

    /// <summary>
    /// How many slots in this category have no sound yet.
    /// </summary>
    public int MissingCount { get; }
    public bool HasMissing => MissingCount > 0;

    /// <summary>
    /// Slots with problems: a format the device can't play, or a number
    /// shared with another slot.
    /// </summary>
    public int ProblemCount { get; }
    public bool HasProblems => ProblemCount > 0;

    /// <summary>
    /// Plural follows the count, so zero reads "0 PROBLEMS".
    /// </summary>
    public string ProblemText => ProblemCount == 1
        ? "1 PROBLEM"
        : $"{ProblemCount} PROBLEMS";

    public string CountText => Entries.Count == 1
        ? "1 sound"
        : $"{Entries.Count} sounds";

    /// <summary>
    /// True when the category has no slots at all.
    /// </summary>
    public bool IsEmpty => Entries.Count == 0;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;
}

/// One row in a category's table: a number and the sound that has it.
public partial class CategoryEntryViewModel : ViewModelBase
{
    public CategoryEntryViewModel(
        CategoryEntry entry, CategoryNodeViewModel parent, int index)
    {
        _entry = entry;
        Parent = parent;
        Index = index;
    }

    public CategoryNodeViewModel Parent { get; }

    /// <summary>
    /// Zero-based position in the category.
    /// </summary>
    public int Index { get; }

    public int Number => _entry.Number;

    /// <summary>
    /// The number as shown in the list. A slot with no number yet
    /// reads as three question marks.
    /// </summary>
    public string NumberText => _entry.Number < 0 ? "???" : _entry.Number.ToString("D3");

    public bool IsMissing => _entry.IsMissing;

    /// <summary>
    /// True when the sound is about to be uploaded (added since the last save).
    /// </summary>
    public bool IsNew => _entry.IsNew;

    /// <summary>
    /// Why this slot is flagged, as a short word.
    /// Null when the slot is fine.
    /// </summary>
    public string? BadgeText => _entry.Status switch
    {
        SlotStatus.Unsupported => "UNSUPPORTED",
        SlotStatus.DuplicateNumber => "DUPLICATE #",
        _ => null,
    };
    public bool HasBadge => BadgeText != null;

    /// <summary>
    /// True when the slot is flagged as unsupported or as a duplicate.
    /// </summary>
    public bool IsBadgeError => _entry.Status is
        SlotStatus.Unsupported or SlotStatus.DuplicateNumber;

    /// <summary>
    /// True when this row shares its number with another slot but is
    /// not flagged as a duplicate, so the tooltip points at both.
    /// </summary>
    public bool HasDuplicateBadge =>
        _entry.IsDuplicate && _entry.Status != SlotStatus.DuplicateNumber;

    /// <summary>
    /// The hover text for the badge, spelling out what the device does
    /// and what to do about it.
    /// </summary>
    public string ProblemTooltip
    {
        get
        {
            // The switch keys on the badge word, so renaming a word in BadgeText without changing
            // it here falls through to the empty text.
            return BadgeText switch
            {
                "UNSUPPORTED" when HasDuplicateBadge =>
                    "The device can't play this format, and another file "
                    + "shares this number.",
                "UNSUPPORTED" =>
                    "The device can't play this format.",
                "DUPLICATE #" =>
                    "Another file shares this number. See the Sound List.",
                _ => "",
            };
        }
    }

    /// <summary>
    /// A missing slot has no sound, so the row shows this fallback text and an empty Format.
    /// </summary>
    public string Name => _entry.Sound?.Name ?? "No sound with this number";

    /// <summary>
    /// The file kind, as an upper-case extension without the dot.
    /// </summary>
    public string Format =>
        _entry.Sound?.Extension.TrimStart('.').ToUpperInvariant() ?? "";

    [ObservableProperty]
    private bool _isSelected;

    private CategoryEntry _entry;
}
