using System.Linq;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>Slot numbering of a <see cref="DeviceLayout"/>.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>The slots that are empty, in order.</summary>
    public IReadOnlyList<NumberRange> Gaps =>
        NumberGaps.Find(Enumerable.Range(0, _slots.Length).Where(n => _slots[n] is not null));

    /// <summary>The gaps this device arrived with.</summary>
    public IReadOnlyList<NumberRange> OriginalGaps =>
        NumberGaps.Find(Snapshot.Sounds.Select(s => s.Number));

    /// <summary>How many sounds closing the gaps would renumber.</summary>
    public int SoundsMovedByClosingGaps
    {
        get
        {
            var moved = 0;
            var next = 0;
            for (var current = 0; current < _slots.Length; current++)
            {
                if (_slots[current] is null)
                    continue;
                // A sound is renumbered when its slot differs from its place among the occupied
                // slots. For example sounds in 0, 2 and 5 give 2.
                if (current != next)
                    moved++;
                next++;
            }
            return moved;
        }
    }

    /// <summary>
    /// Moves every sound down over the empty slots below it, closing the gaps a removal left.
    /// </summary>
    public string? CloseGaps()
    {
        if (Gaps.Count == 0)
            return null;
        // Sounds keep their order and fill slots from 0. Categories and steps point at sound
        // objects, so they follow.
        var occupied = _slots.OfType<LayoutSound>().ToList();
        Array.Clear(_slots);
        for (var i = 0; i < occupied.Count; i++)
            _slots[i] = occupied[i];
        IsDirty = true;
        return null;
    }
}
