using System;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// Groups that feed AutoSort.
/// </summary>
public static class AutoSortGroups
{
    public const string RodentName = "Rodent & Coaxers";

    /// <summary>
    /// Name is null only when no rule matched; the planner then builds one from category and
    /// sub-category.
    /// </summary>
    public readonly record struct Group(string Category, string SubCategory, string? Name);

    /// <summary>
    /// Group for a library match by its category: names starting "Rodent", "Domestic",
    /// "Raccoon" or "Bird" each gather into one group with no sub-category; "Coyote Vocals" is keyed on <c>SubCategory</c>;
    /// "Ravens & Magpies", "Fox", "Turkey", "African Sounds", "Rabbits & Hares", "Hogs",
    /// "Waterfowl" and "Deer Family" get a name. Anything else keeps its fields and no name.
    /// </summary>
    public static Group Apply(string category, string subCategory)
    {
        // Category is trimmed and matched case-insensitively; the prefix rules run first, so
        // "Rodents" or "Birds of prey" land in those groups.
        var name = category.Trim();
        if (name.StartsWith("Rodent", StringComparison.OrdinalIgnoreCase))
            return new Group("Rodents & Coaxers", string.Empty, RodentName);
        if (name.StartsWith("Domestic", StringComparison.OrdinalIgnoreCase))
            return new Group("Domestic", string.Empty, "Domestic");
        if (name.StartsWith("Raccoon", StringComparison.OrdinalIgnoreCase))
            return new Group("Raccoon", string.Empty, "Raccoon");
        if (name.StartsWith("Bird", StringComparison.OrdinalIgnoreCase))
            return new Group("Bird Distresses", string.Empty, "Birds");
        if (string.Equals(name, "Coyote Vocals", StringComparison.OrdinalIgnoreCase))
        {
            // Sub-category keywords are checked in order, so "pup howl" goes to pups.
            var sub = subCategory.ToLowerInvariant();
            if (sub.Contains("pup")) return new Group(name, "Coyote Pups", "Coyote Pups");
            if (sub.Contains("howl")) return new Group(name, "Coyote Howls", "Coyote Howls");
            // A coyote sub-category with none of these keywords falls through the remaining checks
            // to the unnamed default.
            if (sub.Contains("fight")
                || sub.Contains("breeding")
                || sub.Contains("combo")
                || sub.Contains("social")
                || sub.Contains("mixed")) return new Group(name, "Coyote", "Coyote");
        }
        if (string.Equals(name, "Ravens & Magpies", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Ravens");
        if (string.Equals(name, "Fox", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Fox");
        if (string.Equals(name, "Turkey", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Turkey");
        if (string.Equals(name, "African Sounds", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "African Sounds");
        if (string.Equals(name, "Rabbits & Hares", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Rabbits & Hares");
        if (string.Equals(name, "Hogs", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Hogs");
        if (string.Equals(name, "Waterfowl", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Waterfowl");
        if (string.Equals(name, "Deer Family", StringComparison.OrdinalIgnoreCase))
            return new Group(name, string.Empty, "Deer Family");
        // The original, untrimmed fields are returned so unmatched files keep exactly what they
        // had.
        return new Group(category, subCategory, null);
    }
}
