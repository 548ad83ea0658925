using NorneRa.Core.Naming;

namespace NorneRa.Core.Editing;

/// <summary>The category methods of a <see cref="DeviceLayout"/>.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>The first empty sequence slot with nothing unmanaged in it; <c>null</c> if none is usable.</summary>
    public int? FirstEmptySequenceSlot()
    {
        // A slot is skipped when an unmanaged file claims it, even if no managed sequence sits
        // there.
        for (var i = 0; i < _sequences.Length; i++)
        {
            if (_sequences[i] is null && !IsSequenceSlotBlocked(i))
                return i;
        }
        return null;
    }

    /// <summary>Whether a FoxCast file this app won't manage has claimed the slot.</summary>
    public bool IsSequenceSlotBlocked(int slot) => UnmanagedSequences.Any(e => e.Slot == slot);

    public string? AddCategory(string name, int? index = null)
    {
        if (!Profile.SupportsCategories)
            return $"The {Profile.DisplayName} doesn't use categories.";
        var rejected = NameRules.ValidateCategoryName(name, Profile.MaxCategoryNameLength);
        if (rejected is not null)
            return rejected;
        // The limit is checked after the name, so an invalid name is reported even when the list
        // is full.
        if (Categories.Count >= Profile.MaxCategories)
            return $"{Profile.DisplayName} supports at most {Profile.MaxCategories} categories.";
        if (Categories.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            return $"There's already a category named \"{name}\".";

        // An index outside the list is clamped, so -1 inserts first and a large value appends.
        Categories.Insert(Math.Clamp(index ?? Categories.Count, 0, Categories.Count), new LayoutCategory(name));
        HasCategoriesFile = true;
        IsDirty = true;
        return null;
    }

    public string? RenameCategory(LayoutCategory category, string newName)
    {
        var rejected = NameRules.ValidateCategoryName(newName, Profile.MaxCategoryNameLength);
        if (rejected is not null)
            return rejected;
        // The category being renamed is left out, so changing only the letter case of its own name
        // is allowed.
        if (Categories.Any(c =>
                !ReferenceEquals(c, category)
                && string.Equals(c.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            return $"There's already a category named \"{newName}\".";
        }
        // The comparison here is case-sensitive, so a change in case alone still counts as a
        // rename.
        if (category.Name != newName)
        {
            category.Name = newName;
            IsDirty = true;
        }
        return null;
    }

    /// <summary>Removing a group doesn't remove anything from the card, so nothing goes unplayable.</summary>
    public void RemoveCategory(LayoutCategory category)
    {
        // Removing a category that isn't in the list changes nothing and leaves the layout clean.
        if (Categories.Remove(category))
            IsDirty = true;
    }

    public string? MoveCategoryUp(LayoutCategory category) =>
        MoveInList(Categories, Categories.IndexOf(category), -1);

    public string? MoveCategoryDown(LayoutCategory category) =>
        MoveInList(Categories, Categories.IndexOf(category), 1);

    /// <summary>
    /// Adds a sound - one already on the card - to a group, at the end or at a position. A sound
    /// can sit in any number of groups.
    /// </summary>
    public void AddToCategory(LayoutCategory category, LayoutSound sound, int? index = null)
    {
        // The sound is not checked against the slots, and an entry already in the category is
        // added again.
        var at = Math.Clamp(index ?? category.Entries.Count, 0, category.Entries.Count);
        category.Entries.Insert(at, CategoryRef.To(sound));
        IsDirty = true;
    }

    /// <summary>
    /// Puts an uncatalogued sound somewhere on the card - the first free slot - and lists it in
    /// a group. Returns the refusal message for a full card, <c>null</c> for success.
    /// </summary>
    public string? DropOnCategory(LayoutCategory category, LayoutSound sound, out int? number, int? index = null)
    {
        // The slot is filled before the entry is added; on a full card number is null and no
        // category changes.
        number = AddToFirstAvailable(sound);
        if (number is null)
            return $"{Profile.DisplayName} is full ({Profile.SlotCount} sounds).";

        AddToCategory(category, sound, index);
        return null;
    }

    /// <summary>How many slots hold nothing.</summary>
    public int EmptySlotCount => _slots.Count(s => s is null);

    /// <summary>The bytes the new sounds add, less those of the device's files that won't stay on it.</summary>
    public long NetNewBytes
    {
        get
        {
            // A new sound with no known size counts as 0 bytes.
            var added = _slots.OfType<LayoutSound>().Where(s => s.IsNew).Sum(s => s.SizeBytes ?? 0);
            // Device sounds are matched by their original file name, so renaming or moving one
            // still counts it as kept.
            var kept = _slots.OfType<LayoutSound>().Where(s => !s.IsNew).Select(s => s.OriginalFileName).ToHashSet();
            var removed = Snapshot.Sounds
                .Where(f => !kept.Contains(f.FileName))
                .Sum(f => Snapshot.FileSizes.GetValueOrDefault(f.FileName));
            // The result is negative when more bytes are removed than added.
            return added - removed;
        }
    }

    public void RemoveFromCategory(LayoutCategory category, int entryIndex)
    {
        // An index out of range is ignored and the layout stays clean.
        if (entryIndex >= 0 && entryIndex < category.Entries.Count)
        {
            category.Entries.RemoveAt(entryIndex);
            IsDirty = true;
        }
    }

    /// <summary>
    /// Moves a group entry to a position in the same or another group, or copies it there when
    /// <paramref name="copy"/> is set.
    /// </summary>
    public string? MoveEntry(LayoutCategory from, int fromIndex, LayoutCategory to, int toIndex, bool copy = false)
    {
        if (fromIndex < 0 || fromIndex >= from.Entries.Count)
            return "That sound isn't in the category any more.";
        var entry = from.Entries[fromIndex];
        if (copy)
        {
            // The copy gets a new reference to the same sound, or the same dangling number, rather
            // than sharing the entry.
            var copied = entry.Sound is { } sound
                ? CategoryRef.To(sound)
                : CategoryRef.Dangling(entry.DanglingNumber!.Value);
            to.Entries.Insert(Math.Clamp(toIndex, 0, to.Entries.Count), copied);
            IsDirty = true;
            return null;
        }
        // Within one list, toIndex counts positions after the entry has been removed.
        if (ReferenceEquals(from, to) && fromIndex == toIndex)
            return null;
        from.Entries.RemoveAt(fromIndex);
        // For example moving entry 0 to index 2 in [A,B,C] gives [B,C,A].
        to.Entries.Insert(Math.Clamp(toIndex, 0, to.Entries.Count), entry);
        IsDirty = true;
        return null;
    }

    public string? MoveCategory(LayoutCategory category, int toIndex)
    {
        var index = Categories.IndexOf(category);
        // toIndex must already be a valid position; unlike the entry moves it is not clamped.
        if (index < 0 || toIndex < 0 || toIndex >= Categories.Count)
            return "That category can't go there.";
        if (index == toIndex)
            return null;
        Categories.RemoveAt(index);
        Categories.Insert(toIndex, category);
        IsDirty = true;
        return null;
    }

    public string? MoveEntryUp(LayoutCategory category, int entryIndex) =>
        MoveInList(category.Entries, entryIndex, -1);

    public string? MoveEntryDown(LayoutCategory category, int entryIndex) =>
        MoveInList(category.Entries, entryIndex, 1);

    private string? MoveInList<T>(List<T> list, int index, int delta)
    {
        var target = index + delta;
        // Both ends are checked, so a stale index or a move past the end of the list is refused
        // alike.
        if (index < 0 || index >= list.Count || target < 0 || target >= list.Count)
            return "Already at the edge of the list.";
        (list[index], list[target]) = (list[target], list[index]);
        IsDirty = true;
        return null;
    }

    private bool InRange(int slot) => slot >= 0 && slot < _slots.Length;
}
