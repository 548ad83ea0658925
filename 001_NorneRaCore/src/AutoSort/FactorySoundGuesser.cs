using System.Text.RegularExpressions;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// Second chance for a sound the library doesn't know: the animal its name mentions. A name that
/// says "Fox" or "Coyote" goes to that family's first library category.
/// </summary>
public static class FactorySoundGuesser
{
    /// <summary>
    /// A <see cref="SoundMatchKind.Guessed"/> match for the first family in
    /// <see cref="AutoSortOrder.Families"/> whose name or tag stands as a whole word in
    /// <paramref name="soundName"/>, or null when none does.
    /// </summary>
    public static SoundMatch? Guess(string soundName)
    {
        foreach (SortFamily family in AutoSortOrder.Families)
        {
            if (ContainsWord(soundName, family.Name) || ContainsWord(soundName, family.Tag))
                return new SoundMatch(SoundMatchKind.Guessed, family.ApiCategories[0]);
        }
        return null;
    }

    private static bool ContainsWord(string text, string word) =>
        Regex.IsMatch(text, $@"(?<![A-Za-z]){Regex.Escape(word)}(?![A-Za-z])", RegexOptions.IgnoreCase);
}
