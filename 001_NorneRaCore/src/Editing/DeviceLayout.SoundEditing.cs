using NorneRa.Core.Naming;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>Sound slot editing of a <see cref="DeviceLayout"/>.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>
    /// Puts a sound's file in a slot, shifting everything between its old place and the new one
    /// unless the new one is empty. A sound keeps its categories, FoxCast references and name;
    /// only its slot changes. Returns the refusal message, <c>null</c> for success or an empty move.
    /// </summary>
    public string? MoveSlot(int from, int to)
    {
        if (!InRange(from) || !InRange(to))
            return "That slot doesn't exist.";
        if (_slots[from] is not { } sound)
            return "That slot is empty.";
        if (from == to)
            return null;

        // An empty target just takes the sound; nothing else moves.
        if (_slots[to] is null)
        {
            _slots[to] = sound;
            _slots[from] = null;
        }
        else
        {
            // Otherwise every slot between the two shifts one place toward from. For example from
            // 2 to 5 moves slots 3-5 into 2-4 and puts the sound in 5.
            var step = to < from ? -1 : 1;
            for (var i = from; i != to; i += step)
                _slots[i] = _slots[i + step];
            _slots[to] = sound;
        }
        IsDirty = true;
        return null;
    }

    /// <summary>
    /// Inserts sounds starting at <paramref name="slot"/>, shifting everything from there down
    /// into the first empty slots after them. Nothing is written if there aren't enough empty
    /// slots at or after <paramref name="slot"/>.
    /// </summary>
    public string? InsertAt(int slot, IReadOnlyList<LayoutSound> sounds)
    {
        if (!InRange(slot))
            return $"Slot {slot} doesn't exist.";
        if (sounds.Count == 0)
            return null;

        // Only empty slots at or after the insert point count, because the shifting never moves
        // sounds toward the start.
        var freeSlotsBelow = 0;
        for (var i = slot; i < _slots.Length; i++)
        {
            if (_slots[i] is null)
                freeSlotsBelow++;
        }
        // The count is checked before any write, so a refusal leaves the slots unchanged.
        if (freeSlotsBelow < sounds.Count)
        {
            return sounds.Count == 1
                   ? $"No empty slot at or after {slot:D3} to make room."
                   : $"Only {freeSlotsBelow} empty slot(s) at or after {slot:D3}; can't insert {sounds.Count} sounds.";
        }

        for (var i = 0; i < sounds.Count; i++)
        {
            var position = slot + i;
            // The count above guarantees an empty slot here on every pass. Sounds from position up
            // to that slot shift down one, filling it.
            var empty = FirstEmptySlot(position)!.Value;
            for (var j = empty; j > position; j--)
                _slots[j] = _slots[j - 1];
            _slots[position] = sounds[i];
        }
        IsDirty = true;
        return null;
    }

    /// <summary>
    /// Puts a sound in the first empty slot. Returns its slot, or <c>null</c> if there isn't one.
    /// </summary>
    public int? AddToFirstAvailable(LayoutSound sound)
    {
        if (FirstEmptySlot(0) is not { } slot)
            return null;
        _slots[slot] = sound;
        IsDirty = true;
        return slot;
    }

    /// <summary>Takes a sound off the menu and out of any category that has it; a new sound also leaves the sequence steps that play it.</summary>
    public string? RemoveSound(int slot)
    {
        if (!InRange(slot) || _slots[slot] is not { } sound)
            return "That slot is already empty.";
        _slots[slot] = null;
        foreach (var category in Categories)
            category.Entries.RemoveAll(e => ReferenceEquals(e.Sound, sound));
        LeadingEntries.RemoveAll(e => ReferenceEquals(e.Sound, sound));
        // A sound on the SD card keeps its slot's number across the rebuild, so sequences need not change.
        // A new sound has no number to fall back on, so its steps go with it.
        if (sound.OriginalNumber is null)
        {
            foreach (var sequence in Sequences.OfType<LayoutSequence>())
                sequence.Steps.RemoveAll(s => ReferenceEquals(s.Sound, sound));
        }
        IsDirty = true;
        return null;
    }

    /// <summary>How many slots hold a sound.</summary>
    public int SoundCount => _slots.Count(s => s is not null);

    /// <summary>Takes every sound off the menu.</summary>
    public string? RemoveAllSounds()
    {
        for (var slot = 0; slot < _slots.Length; slot++)
        {
            if (_slots[slot] is not null)
                RemoveSound(slot);
        }
        return null;
    }

    /// <summary>How many groups the menu has, and how many sounds sit in them.</summary>
    public (int Groups, int Sounds) CategoryCounts =>
        (Categories.Count, Categories.Sum(c => c.Entries.Count) + LeadingEntries.Count);

    /// <summary>Takes every sound out of every group. The sounds stay in their slots.</summary>
    public string? ClearCategories()
    {
        // Nothing to clear leaves HasCategoriesFile and IsDirty as they were.
        if (Categories.Count == 0 && LeadingEntries.Count == 0)
            return null;
        Categories.Clear();
        LeadingEntries.Clear();
        // The next save writes a file with nothing in it.
        HasCategoriesFile = true;
        IsDirty = true;
        return null;
    }

    /// <summary>
    /// Renames the sound in a slot. Returns the refusal message, <c>null</c> for success or an
    /// unchanged name.
    /// </summary>
    public string? RenameSound(int slot, string newName)
    {
        if (!InRange(slot) || _slots[slot] is not { } sound)
            return "That slot is empty.";
        var sanitized = NameRules.SanitizeName(newName, Profile.MaxSoundNameLength);
        // Checked after sanitising, so a name made only of characters SanitizeName removes is
        // refused.
        if (sanitized.Length == 0)
            return "Name can't be empty.";
        if (sanitized != sound.Name)
        {
            sound.Name = sanitized;
            IsDirty = true;
        }
        return null;
    }
}
