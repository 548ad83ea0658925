using NorneRa.Core.AutoSort;
using NorneRa.Core.Naming;

namespace NorneRa.Core.Editing;

/// <summary>The category sort of a <see cref="DeviceLayout"/>.</summary>
public sealed partial class DeviceLayout
{
    /// <summary>
    /// Replaces every category, and the categorised sounds' order within each, with a sort's.
    /// The sounds stay on the SD card and in their slots, and keep their FoxCast references
    /// because neither is touched - a category only names them.
    /// </summary>
    public string? ReplaceCategories(IReadOnlyList<PlannedCategory> categories)
    {
        // Every check runs before anything is cleared, so a refused plan leaves the categories
        // exactly as they were.
        if (!Profile.SupportsCategories)
            return $"The {Profile.DisplayName} doesn't use categories.";
        if (categories.Count > Profile.MaxCategories)
        {
            return $"{Profile.DisplayName} supports at most {Profile.MaxCategories} categories, "
                 + $"and this has {categories.Count}.";
        }

        // Names are compared ignoring case, so "Ducks" and "ducks" count as the same category here
        // as in AddCategory.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in categories)
        {
            var rejected = NameRules.ValidateCategoryName(category.Name, Profile.MaxCategoryNameLength);
            if (rejected is not null)
                return $"\"{category.Name}\": {rejected}";
            if (!names.Add(category.Name))
                return $"There would be two categories named \"{category.Name}\".";
        }

        // The plan carries the sounds it was worked out from. If any has been removed or swapped
        // out since, applying it would cut sounds out of the menu.
        var onDevice = new HashSet<LayoutSound>(_slots.OfType<LayoutSound>());
        var planned = new HashSet<LayoutSound>();
        foreach (var sound in categories.SelectMany(c => c.Sounds))
        {
            // A sound listed twice across the plan is refused as well, since the plan must place
            // each sound on the device exactly once.
            if (!onDevice.Contains(sound) || !planned.Add(sound))
                return "The sounds on the device changed after the sort was worked out. Run it again.";
        }
        // Every planned sound is already known to be on the device, so a smaller count means the
        // plan leaves some sound out.
        if (planned.Count != onDevice.Count)
            return "The sounds on the device changed after the sort was worked out. Run it again.";

        Categories.Clear();
        // Entries above the first header are dropped too; the plan puts every sound inside a named
        // category.
        LeadingEntries.Clear();
        foreach (var plannedCategory in categories)
        {
            var category = new LayoutCategory(plannedCategory.Name);
            category.Entries.AddRange(plannedCategory.Sounds.Select(CategoryRef.To));
            Categories.Add(category);
        }
        // Setting this makes the next save write the file even when the device arrived without
        // one.
        HasCategoriesFile = true;
        IsDirty = true;
        return null;
    }
}
