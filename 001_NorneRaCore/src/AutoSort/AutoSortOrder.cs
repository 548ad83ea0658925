using System;
using System.Collections.Generic;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// The fixed family order AutoSort arranges categories in. Each family lists the library
/// categories that belong to it, in the order they are shown.
/// </summary>
public static class AutoSortOrder
{
    /// <summary>
    /// The families in display order. A category not listed anywhere is placed with the
    /// last family, after everything that family lists.
    /// </summary>
    public static readonly IReadOnlyList<SortFamily> Families =
    [
        new SortFamily("Coyote",       "Coy",     ["Coyote Vocals"]),
        new SortFamily("Fox",          "Fox",     ["Fox"]),
        new SortFamily("Bobcat",       "Bobcat",  ["Bobcat"]),
        new SortFamily("Mountain Lion", "Lion",   ["Mountain Lion"]),
        new SortFamily("Wolf",         "Wolf",    ["Wolf"]),
        new SortFamily("Raccoon",      "Rac",     ["Raccoon"]),
        new SortFamily("African",      "Afr",     ["African Sounds"]),
        new SortFamily("Rabbits",      "Rabbit",  ["Rabbits & Hares"]),
        new SortFamily("Birds",        "Birds",
        [
            "Bird Distresses", "Distress", "Crow", "Ned Halvorsen Crow Sounds", "Ravens & Magpies",
        ]),
        new SortFamily("Other prey",   "Prey",    ["Rodents & Coaxers", "Domestic"]),
        new SortFamily("Big game",     "Game",
        [
            "Deer Family",
            "Hogs",
            "Bear", "Turkey", "Alligator",
        ]),
        new SortFamily("Other",        "Misc",    ["Waterfowl"]),
    ];

    /// <summary>
    /// Where a library category sits: the index of its family in <see cref="Families"/> and
    /// its index within that family's categories, compared case-insensitively after trimming.
    /// An unknown category gets the last family and <see cref="int.MaxValue"/>.
    /// </summary>
    public static (int Family, int Index) PositionOf(string apiCategory)
    {
        // Null becomes an empty string, and trimming lets " Fox " match "Fox". An empty or blank
        // name matches nothing and falls through to the unknown position.
        string name = (apiCategory ?? "").Trim();
        // Scanning runs family by family, so a category listed in two families resolves to the
        // earlier one.
        for (int family = 0; family < Families.Count; family++)
        {
            for (int index = 0; index < Families[family].ApiCategories.Count; index++)
            {
                // OrdinalIgnoreCase ignores case without culture rules, so "CROW" and "crow" both
                // match "Crow".
                if (string.Equals(Families[family].ApiCategories[index], name, StringComparison.OrdinalIgnoreCase))
                    return (family, index);
            }
        }
        // int.MaxValue sorts unknowns after every listed category of the last family, and IsKnown
        // tests for it. Families must never be empty, or the family index would be -1.
        return (Families.Count - 1, int.MaxValue);
    }

    /// <summary>Whether any family in <see cref="Families"/> lists the category.</summary>
    public static bool IsKnown(string apiCategory)
        => PositionOf(apiCategory).Index != int.MaxValue;
}
