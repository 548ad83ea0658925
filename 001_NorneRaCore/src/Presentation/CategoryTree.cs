using NorneRa.Core.Editing;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Presentation;

/// <summary>Builds the category tree a client renders, from a scan or from the edited layout.</summary>
public static class CategoryTree
{
    /// <summary>The name shown for the numbers listed before the first category.</summary>
    public const string LeadingGroupName = "Before the first category";

    /// <summary>The categories as the device has them, or null when there is no categories file.</summary>
    public static IReadOnlyList<CategoryNode>? Build(DeviceSnapshot snapshot)
    {
        if (snapshot.Categories is not { } file)
            return null;
        var byNumber = snapshot.Sounds.ToLookup(s => s.Number);
        CategoryEntry Entry(int number)
        {
            var here = byNumber[number].ToList();
            if (here.Count == 0)
                return new CategoryEntry(number, true, false, SlotStatus.Empty, false, null);
            var status = SlotList.FormatStatus(snapshot.Profile, here[0].Extension);
            if (status == SlotStatus.Ok && here.Count > 1)
                status = SlotStatus.DuplicateNumber;
            return new CategoryEntry(number, false, false, status, here.Count > 1, here[0]);
        }

        var nodes = new List<CategoryNode>();
        if (file.UncategorizedLeadingNumbers.Count > 0)
            nodes.Add(new CategoryNode(LeadingGroupName, true, null, file.UncategorizedLeadingNumbers.Select(Entry).ToList()));
        nodes.AddRange(file.Categories.Select(c => new CategoryNode(c.Name, false, null, c.SoundNumbers.Select(Entry).ToList())));
        return nodes;
    }

    /// <summary>The categories as the next save writes them, or null when there will be no categories file.</summary>
    public static IReadOnlyList<CategoryNode>? Build(DeviceLayout layout)
    {
        if (!layout.Profile.SupportsCategories || !layout.HasCategoriesFile)
            return null;
        CategoryEntry Entry(CategoryRef reference)
        {
            // A sound taken off the layout keeps the number it was read from.
            if (reference.Sound is not { } sound)
                return new CategoryEntry(reference.DanglingNumber ?? -1, true, false, SlotStatus.Empty, false, null);
            if (layout.NumberOf(sound) is not { } number)
                return new CategoryEntry(sound.OriginalNumber ?? -1, true, false, SlotStatus.Empty, false, null);
            return new CategoryEntry(number, false, sound.IsNew, SlotList.FormatStatus(layout.Profile, sound.Extension), false,
                new SoundFileName(number, sound.Name, sound.Extension));
        }

        var nodes = new List<CategoryNode>();
        if (layout.LeadingEntries.Count > 0)
            nodes.Add(new CategoryNode(LeadingGroupName, true, null, layout.LeadingEntries.Select(Entry).ToList()));
        nodes.AddRange(layout.Categories.Select(c => new CategoryNode(c.Name, false, c, c.Entries.Select(Entry).ToList())));
        return nodes;
    }
}
