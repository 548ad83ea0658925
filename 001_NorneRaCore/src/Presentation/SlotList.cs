namespace NorneRa.Core.Presentation;

using NorneRa.Core.Devices;
using NorneRa.Core.Editing;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

/// <summary>Builds the slot list rows a client renders. Shared so a GUI and a CLI agree on what each slot shows.</summary>
public static class SlotList
{
    /// <summary>The current state of the device: every slot with what's loaded in it.</summary>
    public static IReadOnlyList<SlotRow> Build(DeviceSnapshot snapshot)
    {
        var profile = snapshot.Profile;
        // Sounds are grouped by slot number so two files claiming the same number both surface;
        // numbers outside 0..SlotCount-1 never get a row.
        var byNumber = snapshot.Sounds.ToLookup(s => s.Number);
        var rows = new List<SlotRow>(profile.SlotCount);
        for (var number = 0; number < profile.SlotCount; number++)
        {
            // An empty slot still gets a row, so the list always has SlotCount rows plus one extra
            // per additional file sharing a number.
            var here = byNumber[number].ToList();
            if (here.Count == 0)
            {
                rows.Add(new SlotRow(number, null, null, SlotStatus.Empty, false, null, false, false));
                continue;
            }

            foreach (var file in here)
            {
                var multiple = here.Count > 1;
                var format = FormatStatus(snapshot.Profile, file.Extension);
                // An unsupported format outranks a conflict, so a slot shared by two files where
                // one is unsupported shows Unsupported for that file and DuplicateNumber for the other.
                var status = format != SlotStatus.Ok ? format : multiple ? SlotStatus.DuplicateNumber : SlotStatus.Ok;
                // A file missing from FileSizes shows no size rather than zero.
                var size = snapshot.FileSizes.TryGetValue(file.FileName, out var bytes) ? (long?)bytes : null;
                rows.Add(new SlotRow(number, file, size, status, false, null, false, multiple));
            }
        }
        return rows;
    }

    /// <summary>The proposed end state: each slot's file(s), plus the slots about to be uploaded.</summary>
    public static IReadOnlyList<SlotRow> Build(DeviceLayout layout)
    {
        var rows = new List<SlotRow>(layout.Slots.Count);
        for (var number = 0; number < layout.Slots.Count; number++)
        {
            var slot = layout.Slots[number];
            if (slot is null)
            {
                rows.Add(new SlotRow(number, null, null, SlotStatus.Empty, false, null, false, false));
                continue;
            }

            var file = new SoundFileName(number, slot.Name, slot.Extension);
            // Only a real move is reported: a slot whose original number equals its current one
            // counts as not moved.
            var originalNumber = slot.OriginalNumber is { } n && n != number ? n : (int?)null;
            var originalName = slot.OriginalFileName;
            // Renamed in place compares only the parsed name, so a change of extension alone
            // doesn't count, and an unparsable original name never counts.
            var renamedInPlace = originalName is not null && SoundFileName.TryParse(originalName, out var sound)
                && sound.Name != slot.Name;
            rows.Add(new SlotRow(number, file, slot.SizeBytes, FormatStatus(layout.Profile, slot.Extension),
                slot.IsNew, originalNumber, renamedInPlace, false));
        }
        return rows;
    }

    /// <summary>Unsupported when the device profile doesn't take <paramref name="extension"/>, otherwise Ok.</summary>
    internal static SlotStatus FormatStatus(DeviceProfile profile, string extension) =>
        profile.IsUnsupported(extension) ? SlotStatus.Unsupported : SlotStatus.Ok;
}
