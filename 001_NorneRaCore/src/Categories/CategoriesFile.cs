using System.Text;
using System.Text.RegularExpressions;

namespace NorneRa.Core.Categories;

/// <summary>
/// Reads and writes the legacy text BelteLix category file: named categories,
/// each a playlist of 3-digit sound numbers.
/// </summary>
/// <remarks>
/// <para>
/// Reads are lenient: accepts LF, CRLF or CR, ignores blank lines and
/// surrounding whitespace, and surfaces questionable lines (a 3-digit
/// number before any category name, or an all-digit line that isn't 3
/// digits) as <see cref="CategoriesParseProblem"/> entries.
/// </para>
/// <para>
/// Writes always emit CRLF, so a save→load round-trips cleanly.
/// </para>
/// </remarks>
public static partial class CategoriesFile
{
    [GeneratedRegex(@"^[0-9]{3}$")]
    private static partial Regex SoundNumberLine();

    [GeneratedRegex(@"^\d+$")]
    private static partial Regex AllDigits();

    /// <summary>
    /// Parses a category file's text content. Never throws on a malformed
    /// line — collects it as a <see cref="CategoriesParseProblem"/> and
    /// keeps going, so a slightly off file still loads with problems
    /// surfaced rather than as a hard failure.
    /// </summary>
    public static CategoriesDocument Parse(string text)
    {
        CategoriesDocument doc = new();
        Category? current = null;

        // CR and CRLF are folded to LF first, so a lone CR still splits lines and a CRLF never
        // yields an extra blank line.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i];
            string trimmed = raw.Trim();

            if (trimmed.Length == 0)
            {
                continue;
            }

            if (SoundNumberLine().IsMatch(trimmed))
            {
                // The regex admits exactly three digits, so this parse cannot overflow; 000 gives
                // 0 and stays an ordinary entry.
                int number = int.Parse(trimmed);
                if (current is null)
                {
                    doc.UncategorizedLeadingNumbers.Add(number);
                    // The number is kept as well as reported, so Serialize can write it back ahead
                    // of the first category.
                    doc.Problems.Add(new CategoriesParseProblem(
                        i + 1, raw, "Sound number appears before any category name."));
                }
                else
                {
                    current.SoundNumbers.Add(number);
                }
            }
            else
            {
                // A line like "12" or "0005" becomes a category name, not an entry, and later
                // 3-digit lines fill that new category.
                if (AllDigits().IsMatch(trimmed))
                {
                    doc.Problems.Add(new CategoriesParseProblem(
                        i + 1, raw, "Looks like a sound number but isn't 3 digits; treated as a category name."));
                }

                // Duplicate names start a separate category; nothing merges them or caps the
                // count.
                current = new Category(trimmed);
                doc.Categories.Add(current);
            }
        }

        return doc;
    }

    /// <summary>
    /// Serializes a document back to the legacy text format: the
    /// optional uncategorized leading numbers first, then each category as
    /// its name line followed by its sound-number lines, CRLF-separated.
    /// </summary>
    public static string Serialize(IEnumerable<Category> categories, IEnumerable<int>? leadingNumbers = null)
    {
        StringBuilder builder = new();

        foreach (int n in leadingNumbers ?? [])
        {
            // D3 pads to three digits, so 7 writes as "007" and reads back as 7; a value over 999
            // would write four digits and reload as a category name.
            builder.Append(n.ToString("D3")).Append("\r\n");
        }

        foreach (Category category in categories)
        {
            // Names are written as stored; a name that is blank or exactly three digits would not
            // read back as the same category.
            builder.Append(category.Name).Append("\r\n");
            foreach (int n in category.SoundNumbers)
            {
                builder.Append(n.ToString("D3")).Append("\r\n");
            }
        }

        return builder.ToString();
    }
}
