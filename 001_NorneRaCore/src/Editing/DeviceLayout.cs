using System.Linq;
using NorneRa.Core.Categories;
using NorneRa.Core.Devices;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>
/// The whole device laid out as the editing app sees it: every slot on the card, what sits in
/// each, and the categories file's own groups.
/// </summary>
public sealed partial class DeviceLayout
{
    /// <summary>
    /// Index is the sound number; the length is fixed at the profile's slot count, so sounds move
    /// between slots but the array never grows.
    /// </summary>
    private readonly LayoutSound?[] _slots;

    private DeviceLayout(DeviceProfile profile, DeviceSnapshot snapshot)
    {
        Profile = profile;
        Snapshot = snapshot;
        _slots = new LayoutSound?[profile.SlotCount];
    }

    public DeviceProfile Profile { get; }

    public DeviceSnapshot Snapshot { get; }

    /// <summary>Every slot, index = sound number. Empty slots are <c>null</c>.</summary>
    public IReadOnlyList<LayoutSound?> Slots => _slots;

    /// <summary>Whether the next save writes a categories file.</summary>
    public bool HasCategoriesFile { get; private set; }

    /// <summary>Whether anything has changed since the layout was read.</summary>
    public bool IsDirty { get; private set; }

    public List<LayoutCategory> Categories { get; } = new();

    /// <summary>
    /// Sound numbers the file lists above the first <c>[Category …]</c> header.
    /// </summary>
    public List<CategoryRef> LeadingEntries { get; } = new();

    /// <summary>
    /// Sized by LoadSequences; stays empty until then and for profiles without FoxCast.
    /// </summary>
    private LayoutSequence?[] _sequences = Array.Empty<LayoutSequence?>();
    /// <summary>
    /// Kept apart from _sequences so that sequences removed from their slots can still be found.
    /// </summary>
    private readonly List<LayoutSequence> _loadedSequences = new();

    /// <summary>The FoxCast files this app doesn't manage: slots past the profile's, or slots several files share.</summary>
    public IReadOnlyList<FoxCastEntry> UnmanagedSequences { get; private set; } = Array.Empty<FoxCastEntry>();

    /// <summary><c>null</c> if the card holds sound files it is unsafe to edit, with the reason as <paramref name="error"/>.</summary>
    public static DeviceLayout? TryCreate(DeviceSnapshot snapshot, out string? error)
    {
        // Two files can share a number on the card. A layout can't represent both, so the
        // editing app won't write one until the cause is gone.
        var duplicates = snapshot.Sounds
            .GroupBy(s => s.Number)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();
        // Refused before any slot is filled, since the second file with a number would overwrite
        // the first in _slots.
        if (duplicates.Count > 0)
        {
            error = "Can't edit while several files share a number ("
                  + string.Join(", ", duplicates.Select(n => n.ToString("D3"))) + "). "
                  + "Fix the duplicates first.";
            return null;
        }

        var layout = new DeviceLayout(snapshot.Profile, snapshot);
        foreach (var sound in snapshot.Sounds)
        {
            // A sound with no recorded file size gets a null size rather than zero.
            long? size = snapshot.FileSizes.TryGetValue(sound.FileName, out var s) ? s : null;
            // Assumes every snapshot number lies within the profile's slot count; a larger one
            // would throw here.
            layout._slots[sound.Number] = LayoutSound.FromDevice(sound, size);
        }

        if (snapshot.Categories is { } file)
        {
            layout.HasCategoriesFile = true;
            // Numbers with no sound on the card become dangling references, so they survive a
            // round trip instead of being dropped.
            layout.LeadingEntries.AddRange(file.UncategorizedLeadingNumbers.Select(layout.RefFor));
            foreach (var category in file.Categories)
            {
                var layoutCategory = new LayoutCategory(category.Name);
                layoutCategory.Entries.AddRange(category.SoundNumbers.Select(layout.RefFor));
                layout.Categories.Add(layoutCategory);
            }
        }

        // Runs after the slots are filled, because StepFor resolves sound numbers through RefFor.
        layout.LoadSequences();
        error = null;
        return layout;
    }

    /// <summary>
    /// A number outside the slots or pointing at an empty slot keeps its number as a dangling
    /// reference.
    /// </summary>
    private CategoryRef RefFor(int number) =>
        (number >= 0 && number < _slots.Length && _slots[number] is { } sound)
            ? CategoryRef.To(sound)
            : CategoryRef.Dangling(number);

    /// <summary>The slot a sound sits in, or <c>null</c> if it's no longer on the layout.</summary>
    public int? NumberOf(LayoutSound sound)
    {
        // Looks the sound up by reference, so this reports the slot it has now, after any moves.
        var index = Array.IndexOf(_slots, sound);
        return index >= 0 ? index : null;
    }

    /// <summary>The first empty slot at or after <paramref name="from"/>; <c>null</c> if none is free.</summary>
    public int? FirstEmptySlot(int from = 0)
    {
        // A negative start is treated as 0.
        for (var i = Math.Max(from, 0); i < _slots.Length; i++)
        {
            if (_slots[i] is null)
                return i;
        }
        return null;
    }

    /// <summary>
    /// Exchanges a slot's file with the one above or below it. Each file keeps its own FoxCast
    /// reference. Returns the refusal message, <c>null</c> for success or an empty swap.
    /// </summary>
    public string? MoveUp(int slot) => Swap(slot, slot - 1);

    public string? MoveDown(int slot) => Swap(slot, slot + 1);

    private string? Swap(int a, int b)
    {
        // For example MoveUp(0) asks for slot -1 and is refused.
        if (!InRange(a) || !InRange(b))
            return "Already at the edge of the list.";
        // Swapping two empty slots changes nothing, so the layout is not marked dirty.
        if (_slots[a] is null && _slots[b] is null)
            return null;
        (_slots[a], _slots[b]) = (_slots[b], _slots[a]);
        IsDirty = true;
        return null;
    }
}
