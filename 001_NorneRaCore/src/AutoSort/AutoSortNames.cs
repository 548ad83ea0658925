namespace NorneRa.Core.AutoSort
{
    /// <summary>
    /// Shortens sound-library category names so they fit a category length limit,
    /// and so the boxes of one set don't all wear the same name.
    ///
    /// Prefixing the species is the difference between four boxes called "Snoring"
    /// and "Afr Snoring", "Afr Dist" and so on: you can tell them apart.
    /// </summary>
    public static class AutoSortNames
    {
        // The short species prefix. Without it the flat form is the plain left-over words:
        // "Forest", "Bob Kitty" mean nothing outside the panel they were pinned in.
        private static readonly Dictionary<string, string> CategoryTags = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Coyote Vocals"] = "Coy",
            ["Fox"] = "Fox",
            ["Bobcat"] = "Bobcat",
            ["Mountain Lion"] = "Lion",
            ["Wolf"] = "Wolf",
            ["Raccoon"] = "Rac",
            ["African Sounds"] = "Afr",
            ["Rabbits & Hares"] = "Rabbit",
            ["Bird Distresses"] = "Bird",
            ["Crow"] = "Crow",
            ["Ravens & Magpies"] = "Raven",
            ["Rodents & Coaxers"] = "Rodent",
            ["Domestic"] = "Dom",
            ["Deer Family"] = "Deer",
            ["Hogs"] = "Hog",
            ["Bear"] = "Bear",
            ["Turkey"] = "Turkey",
            ["Alligator"] = "Gator",
            ["Waterfowl"] = "Water",
        };

        private static readonly Dictionary<string, string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Distress"] = "Dist",
            ["Distresses"] = "Dist",
            ["Challenge"] = "Chall",
            ["Miscellaneous"] = "Misc",
            ["Breeding"] = "Breed",
            ["Greater"] = "Gtr",
            ["Canadian"] = "Can",
            ["Common"] = "Com",
            ["Female"] = "Fem",
        };

        private static readonly HashSet<string> NoiseWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "sounds",
        };

        private static readonly HashSet<string> Connectors = new(StringComparer.OrdinalIgnoreCase)
        {
            "&", "and", "of",
        };

        public static string TagFor(string category)
        {
            // The lookup ignores case and surrounding spaces, so " fox " maps to "Fox".
            if (CategoryTags.TryGetValue(category.Trim(), out var tag))
            {
                return tag;
            }

            // A category that was never mapped still needs something to hang a name on.
            var first = category.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Punctuation is dropped before the five-character cut, so "Rabbits&" gives "Rabbi"
            // and a category with no letters or digits gives an empty tag.
            first = new string(first.Where(char.IsLetterOrDigit).ToArray());
            return first.Length <= 5 ? first : first[..5];
        }

        /// <summary>
        /// Deepest name that fits.
        ///
        /// Without a subcategory the category's own words are used. With one, the
        /// subcategory's words that repeat the category or its tag are dropped and the
        /// tag goes in front. The candidates run from the most words to the fewest, and
        /// the first that fits is made legal and unique.
        /// </summary>
        public static string Fit(string category, string subCategory, int maxLength, Func<string, bool> isTaken)
        {
            var tag = TagFor(category);
            string[] subWords;
            var prefixed = false;
            // A subcategory of only spaces counts as none, so the category's own words are used
            // without a prefix.
            if (subCategory.Trim().Length == 0)
            {
                subWords = Split(category);
            }
            else
            {
                var full = Split(subCategory);

                // A one-word category that is its own tag ("Crow"), under a subcategory that
                // names it among other words, keeps the subcategory whole when it fits.
                if (Split(category).Length == 1 && Key(tag) == Key(category) && full.Length > 1 && full.Any(w => Key(w) == Key(category)) && string.Join(' ', full).Length <= maxLength)
                {
                    return Unique(Legal(string.Join(' ', full), maxLength), maxLength, isTaken);
                }

                subWords = WithoutRedundant(full, category, tag);
                // An empty tag, as from a category with no letters or digits, turns off the
                // prefixed options.
                prefixed = tag.Length > 0;
            }

            string? fallback = null;
            foreach (var candidate in Candidates(tag, subWords, prefixed))
            {
                // The first candidate is the longest one and is kept as the fallback, so when
                // nothing fits Legal cuts that longest name rather than a shorter one.
                fallback ??= candidate;
                if (candidate.Length <= maxLength)
                {
                    return Unique(Legal(candidate, maxLength), maxLength, isTaken);
                }
            }

            // The category itself is used only when no candidate was produced, for instance when
            // every word is a connector.
            return Unique(Legal(fallback ?? category, maxLength), maxLength, isTaken);
        }

        /// <summary>
        /// The name as given, cut to fit and made unique.
        /// </summary>
        public static string Exact(string name, int maxLength, Func<string, bool> isTaken)
        {
            return Unique(Legal(name, maxLength), maxLength, isTaken);
        }

        /// <summary>
        /// The tag followed by "Other", cut to fit and made unique.
        /// </summary>
        public static string OtherName(string tag, int maxLength, Func<string, bool> isTaken)
        {
            // Given an empty tag, Legal trims " Other" to "Other".
            return Unique(Legal(tag + " Other", maxLength), maxLength, isTaken);
        }

        // Most words first; for each word count:
        //   1. "Afr Snoring"   - prefix + full words
        //   2. "Afr Snor"      - prefix + abbreviated words
        //   3. "Snoring"       - full words
        //   4. "Snor"          - abbreviated words
        private static IEnumerable<string> Candidates(string tag, string[] words, bool prefixed)
        {
            var sizes = new List<int>();
            for (var size = words.Length; size >= 1; size--)
            {
                sizes.Add(size);
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var size in sizes)
            {
                // Trailing connectors are removed after the word count is taken, so sizes that
                // differ only by a trailing "&" give the same text and the seen set yields it
                // once.
                var trimmed = TrimConnectors(words.Take(size).ToArray());
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // Abbreviations are looked up per whole word ignoring case, so "distress" and
                // "Distresses" both become "Dist".
                var abbreviated = trimmed.Select(w => Abbreviations.TryGetValue(w, out var a) ? a : w).ToArray();

                var options = new List<string>();
                if (prefixed)
                {
                    options.Add(tag + " " + string.Join(' ', trimmed));
                    options.Add(tag + " " + string.Join(' ', abbreviated));
                }

                options.Add(string.Join(' ', trimmed));
                options.Add(string.Join(' ', abbreviated));

                foreach (var option in options)
                {
                    // Options repeat when no word has an abbreviation or when two sizes trim
                    // alike; each text is yielded only once, ignoring case.
                    if (seen.Add(option))
                    {
                        yield return option;
                    }
                }
            }
        }

        private static string[] Split(string text)
        {
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        // "Forest &" reads as though the subcategory was cut off, which it was.
        private static string[] TrimConnectors(string[] words)
        {
            var end = words.Length;
            while (end > 0 && Connectors.Contains(words[end - 1]))
            {
                end--;
            }

            return words[..end];
        }

        // The subcategory's own words, with its noise words and any that just name the
        // category itself left out. Every word of the parent is matched, not only its
        // head noun.
        private static string[] WithoutRedundant(string[] subWords, string category, string tag)
        {
            // Parent words shorter than three letters after Key are ignored, so short words such
            // as "&" or "of" never remove a subcategory word.
            var parentKeys = Split(category).Select(Key).Where(k => k.Length >= 3).ToHashSet();
            if (Key(tag).Length >= 3)
            {
                // The tag counts as a parent word too.
                parentKeys.Add(Key(tag));
            }

            var kept = subWords.Where(w => !NoiseWords.Contains(w)).ToArray();
            var unrepeated = kept.Where(w => !parentKeys.Contains(Key(w))).ToArray();

            if (unrepeated.Length == 0)
            {
                // Every word repeats the parent: keep them rather than return nothing.
                return kept.Length > 0 ? kept : subWords;
            }

            return unrepeated;
        }

        // Strips "s" for comparison only, so that "Vocals" and "Vocal" match,
        // without "s" changing what is shown.
        private static string Key(string word)
        {
            var key = new string(word.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            // Keys of three characters or fewer keep their final "s", so "gas" stays "gas" while
            // "vocals" becomes "vocal".
            if (key.Length <= 3 || !key.EndsWith('s'))
            {
                return key;
            }

            return key[..^1];
        }

        private static string Legal(string name, int maxLength)
        {
            return NorneRa.Core.Naming.NameRules.SanitizeCategoryName(
                name.Length > maxLength ? name[..maxLength].TrimEnd() : name,
                maxLength);
        }

        private static string Unique(string name, int maxLength, Func<string, bool> isTaken)
        {
            if (!isTaken(name))
            {
                return name;
            }

            // The loop has no upper bound: it ends only when isTaken returns false, so numbering
            // starts at 2 and climbs until a free name turns up.
            for (var n = 2; ; n++)
            {
                var suffix = $" {n}";
                // When the suffix alone is longer than maxLength the slice bound goes negative and
                // this throws; a name of "Afr Dist" at limit 9 with " 2" becomes "Afr Dis 2".
                var trimmed = name.Length + suffix.Length > maxLength ? name[..(maxLength - suffix.Length)].TrimEnd() : name;
                var candidate = trimmed + suffix;
                if (!isTaken(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
