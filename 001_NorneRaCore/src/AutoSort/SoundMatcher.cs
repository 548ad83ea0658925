/*
 * Builds lookup indexes from a sound library and assigns each device sound name a category and
 * subcategory. The constructor first gathers the top-level category names. It then places each
 * entry through the override table or the layout rules, files its normalized full, prefix-stripped
 * and display names in three dictionaries, and keeps its tokens for fuzzy scoring. Match tries
 * those dictionaries in a fixed order, retries without a trailing copy counter and, for names of
 * 30 or more characters, by key prefix, then falls back to token scoring. One destination gives
 * Exact or Similar, several give Ambiguous, none gives Unmatched; the index state is written only
 * in the constructor.
 */
using System.Text.RegularExpressions;
using NorneRa.Core.Naming;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// Maps device sound names to the library categories where they belong.
/// Names match exactly after normalization, by prefix or by fuzzy tokens, or they stay unmatched.
/// </summary>
public sealed class SoundMatcher
{
    /// <summary>
    /// Captures everything before a trailing space and parenthesized number, so "Crow Call (2)"
    /// gives "Crow Call"; the group must end in a non-space, so the captured base never ends in a
    /// space.
    /// </summary>
    private static readonly Regex CopySuffix = new(@"^(.*\S)\s\(\d+\)$", RegexOptions.Compiled);

    // Code catalogs on the master CDs: exactly three code characters (digits, or
    // letters outside the MFK/BFA family banks) and one space, uppercase or lower.
    private static readonly Regex CatalogPrefix = new(
        @"^(?!(?:MFK|BFA)\s)(?:\d{3}|\w{3})\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Leaf groups that belong inside another group, keyed by category name.</summary>
    private static readonly Dictionary<string, string> CategoryNesting = new(StringComparer.OrdinalIgnoreCase)
    {
        ["John Sample Crow Sounds"] = "Crow",
    };

    /// <summary>Whole-category renames applied during matching, keyed by category name.</summary>
    private static readonly Dictionary<string, string> CategoryAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Distress"] = "Bird Distresses",
    };

    /// <summary>Per-subcategory renames applied during matching, keyed by "category\x01subcategory".</summary>
    private static readonly Dictionary<string, string> SubCategoryAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Rabbits & Hares\u0001Cottontail Rabbits"] = "Cottontail",
        ["Domestic\u0001Common Birds"] = "Farm Animals",
    };

    /// <summary>
    /// Exact source-file-name placements, keyed by file name and
    /// mapped to (category, sub-category).
    /// </summary>
    private static readonly Dictionary<string, (string Category, string SubCategory)> SoundPlacementOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        ["952 Slock Master Magpie Dist"] = ("Ravens & Magpies", "Magpies"),
    };

    /// <summary>
    /// Length limit passed to NameRules.SanitizeName for every lookup key, on both library and
    /// device names, so both sides are normalized the same way.
    /// </summary>
    private const int MaxNameLength = 32;

    // Fuzzy tier: a device name scores against library names; the best normalized score wins
    // when it clears the minimum and no distinct destination is within the runner-up margin.
    private const double FuzzyMinScore = 0.85;
    /// <summary>
    /// With these values a top score of 0.90 pulls in every other destination scoring 0.75 or more,
    /// and any extra distinct destination among them makes the result ambiguous.
    /// </summary>
    private const double FuzzyRunnerUpMargin = 0.15;

    /// <summary>
    /// Where an entry is filed; an empty SubCategory places it directly in the category. Its
    /// built-in record equality is case-sensitive, so the hash sets use DestinationComparer
    /// instead.
    /// </summary>
    private readonly record struct Destination(string Category, string SubCategory);

    /// <summary>
    /// One library entry for fuzzy scoring: its prefix-stripped file name and, when present, its
    /// display name, each with precomputed tokens.
    /// </summary>
    private sealed record FuzzyCandidate(Destination Destination, List<(string Name, string[] Tokens)> Names);

    /// <summary>
    /// Treats destinations that differ only in letter case as one, so such spellings collapse to a
    /// single hit instead of counting as ambiguous.
    /// </summary>
    private sealed class DestinationComparer : IEqualityComparer<Destination>
    {
        public static readonly DestinationComparer Instance = new();

        public bool Equals(Destination x, Destination y) =>
            string.Equals(x.Category, y.Category, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.SubCategory, y.SubCategory, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode(Destination obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Category),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.SubCategory));
    }

    /// <summary>
    /// Normalized full file name to the destinations of the entries with that key; a key shared by
    /// entries placed differently holds several destinations, which Match reports as ambiguous.
    /// </summary>
    private readonly Dictionary<string, HashSet<Destination>> _fullIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the file name with any catalog code removed, so device names with or without that
    /// code can still hit.
    /// </summary>
    private readonly Dictionary<string, HashSet<Destination>> _strippedIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by normalized display name; entries without one are absent here.
    /// </summary>
    private readonly Dictionary<string, HashSet<Destination>> _displayIndex = new(StringComparer.Ordinal);

    private readonly List<FuzzyCandidate> _fuzzyCandidates = [];

    public SoundMatcher(IReadOnlyList<SoundLibraryEntry> library)
    {
        List<string> categoryNames = [];
        // First pass collects the distinct top-level categories before any entry is placed,
        // because ApplyLayoutRules needs the whole list to move a subcategory that names another
        // category. Nested categories are left out, so nothing is moved into them, and entries
        // without a file name still count here.
        foreach (SoundLibraryEntry entry in library)
        {
            string category = CleanName(entry.Category);
            if (category.Length == 0)
            {
                continue;
            }

            if (CategoryAliases.TryGetValue(category, out string? canonical))
            {
                category = canonical;
            }

            if (!CategoryNesting.ContainsKey(category) && !categoryNames.Contains(category, StringComparer.OrdinalIgnoreCase))
            {
                categoryNames.Add(category);
            }
        }

        // Second pass places and indexes entries; those without a category or file name are
        // skipped.
        foreach (SoundLibraryEntry entry in library)
        {
            string category = CleanName(entry.Category);
            string subCategory = CleanName(entry.SubCategory);
            if (category.Length == 0 || string.IsNullOrWhiteSpace(entry.FileName))
            {
                continue;
            }

            // An override keyed by the trimmed file name replaces the entry's own placement and
            // bypasses the layout rules entirely.
            if (SoundPlacementOverrides.TryGetValue(entry.FileName.Trim(), out (string OverrideCategory, string OverrideSubCategory) placement))
            {
                category = CleanName(placement.OverrideCategory);
                subCategory = CleanName(placement.OverrideSubCategory);
            }
            else
            {
                (category, subCategory) = ApplyLayoutRules(category, subCategory, categoryNames);
            }

            Destination destination = new(category, subCategory);

            AddToIndex(_fullIndex, FullKey(entry.FileName), destination);
            AddToIndex(_strippedIndex, StrippedKey(entry.FileName), destination);

            string stripped = Strip(entry.FileName);
            List<(string Name, string[] Tokens)> names = [(stripped, Tokenize(stripped))];

            if (!string.IsNullOrWhiteSpace(entry.DisplayName))
            {
                AddToIndex(_displayIndex, Normalize(entry.DisplayName), destination);
                names.Add((entry.DisplayName, Tokenize(entry.DisplayName)));
            }

            _fuzzyCandidates.Add(new FuzzyCandidate(destination, names));
        }
    }

    /// <summary>
    /// Resolves one device sound name: every library spelling match is exact, otherwise a
    /// conservative fuzzy token match, otherwise unmatched (or ambiguous when it ties).
    /// </summary>
    public SoundMatch Match(string deviceName)
    {
        // Exact lookup returns the index's own set, so the result must only be read, never
        // modified.
        HashSet<Destination>? hits = ExactLookup(deviceName);

        string fuzzyInput = deviceName;
        if (hits is null)
        {
            // The copy counter is removed only after the full name fails, and the shortened name
            // is then also what fuzzy scoring uses.
            Match copy = CopySuffix.Match(deviceName);
            if (copy.Success)
            {
                fuzzyInput = copy.Groups[1].Value;
                hits = ExactLookup(fuzzyInput);

                // Only a long name may prefix-match anything; short names must
                // match whole names exactly.
                if (hits is null && deviceName.Length >= 30)
                {
                    hits = PrefixLookup(fuzzyInput);
                }
            }
        }

        string? similarTo = null;
        if (hits is null)
        {
            // Scores both the name as given and, when it starts with a catalog code, the name
            // without it, so the code's token does not drag the score down.
            string[] tokens = Tokenize(fuzzyInput);
            List<string[]> deviceTokenSets = [tokens];
            string stripped = Strip(fuzzyInput);
            if (!string.Equals(stripped, fuzzyInput, StringComparison.Ordinal))
            {
                deviceTokenSets.Add(Tokenize(stripped));
            }

            (HashSet<Destination>? fuzzyHits, similarTo) = FuzzyLookup(deviceTokenSets);
            hits = fuzzyHits;
        }

        // Non-null sets always hold at least one destination, since every path creates them with a
        // member, so the count separates one destination from several.
        if (hits is not null && hits.Count == 1)
        {
            Destination only = hits.First();
            return new SoundMatch(
                similarTo is null ? SoundMatchKind.Exact : SoundMatchKind.Similar,
                only.Category,
                only.SubCategory,
                similarTo);
        }

        return hits is not null && hits.Count > 1 ? SoundMatch.Ambiguous : SoundMatch.Unmatched;
    }

    /// <summary>
    /// The first index returning a set wins: full key in full names, full key in stripped names
    /// (library has a code the device name lacks), full key in display names, then stripped key in
    /// stripped names (both carry a code, possibly different).
    /// </summary>
    private HashSet<Destination>? ExactLookup(string name) =>
        Lookup(_fullIndex, FullKey(name))
        ?? Lookup(_strippedIndex, FullKey(name))
        ?? Lookup(_displayIndex, FullKey(name))
        ?? Lookup(_strippedIndex, StrippedKey(name));

    // Device names are often clipped. Any library key that extends the
    // device key matches on a shared prefix.
    private HashSet<Destination>? PrefixLookup(string name)
    {
        // Unlike ExactLookup, every probe runs and the destinations are merged, so a clipped name
        // fitting several entries becomes ambiguous. Each probe scans every key of its index.
        string full = FullKey(name);
        string stripped = StrippedKey(name);
        HashSet<Destination>? union = null;
        foreach ((Dictionary<string, HashSet<Destination>> index, string probe) in new[]
        {
            (_fullIndex, full),
            (_strippedIndex, full),
            (_displayIndex, full),
            (_strippedIndex, stripped),
        })
        {
            foreach ((string key, HashSet<Destination> set) in index)
            {
                // Only strictly longer keys count; an equal key would already have been an exact
                // hit.
                if (key.Length > probe.Length && key.StartsWith(probe, StringComparison.Ordinal))
                {
                    union ??= new(DestinationComparer.Instance);
                    union.UnionWith(set);
                }
            }
        }

        return union;
    }

    private static string[] Tokenize(string text)
    {
        // Anything that is not a letter or digit becomes a separator: "Crow-Call_01" gives "crow",
        // "call", "01".
        char[] chars = text.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ').ToArray();
        return new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Exact token, or one token is a clipped-word prefix of the other (device clips).</summary>
    private static bool TokensMatch(string a, string b)
    {
        if (a == b)
        {
            return true;
        }

        // Numbers are identities: "01" vs "10" are different recordings, never
        // clips of one another.
        if (a.Any(char.IsDigit) || b.Any(char.IsDigit))
        {
            return false;
        }

        // "call" and "calls" match, but "ow" and "owl" do not, because the shorter token needs at
        // least three characters.
        return Math.Min(a.Length, b.Length) >= 3 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal));
    }

    /// <summary>Normalized greedy token score in [0,1]; each library token consumed at most once.</summary>
    private static double Score(string[] device, string[] candidate)
    {
        // Worked example: device "crow", "call" against library "crow", "calls", "01" matches crow
        // exactly and call as a clip, giving 2 / max(2, 3) = 0.67, below the 0.70 keep floor.
        bool[] used = new bool[candidate.Length];
        int matches = 0;
        foreach (string token in device)
        {
            int matchIndex = -1;
            for (int i = 0; i < candidate.Length && matchIndex < 0; i++)
            {
                // An identical unused token is taken before any clip, so "call" consumes "call"
                // rather than "calls" when both are present.
                if (!used[i] && candidate[i] == token)
                {
                    matchIndex = i;
                }
            }

            for (int i = 0; i < candidate.Length && matchIndex < 0; i++)
            {
                if (!used[i] && TokensMatch(token, candidate[i]))
                {
                    matchIndex = i;
                }
            }

            if (matchIndex >= 0)
            {
                used[matchIndex] = true;
                matches++;
            }
        }

        // Dividing by the longer list penalizes extra tokens on either side; the divisor is never
        // zero because empty device token sets are filtered out first.
        return (double)matches / Math.Max(device.Length, candidate.Length);
    }

    /// <summary>Best-scoring destinations and the runner-up-inclusive hit set; null when no confident winner.</summary>
    private (HashSet<Destination>? Hits, string? SimilarTo) FuzzyLookup(IReadOnlyList<string[]> deviceTokenSets)
    {
        // Drops token sets that came out empty, such as a name made only of punctuation.
        deviceTokenSets = [.. deviceTokenSets.Where(t => t.Length > 0)];
        if (deviceTokenSets.Count == 0)
        {
            return (null, null);
        }

        List<(Destination Destination, double Score, string Name)> scored = [];
        foreach (FuzzyCandidate candidate in _fuzzyCandidates)
        {
            (double Score, string Name) best = (0, string.Empty);
            foreach ((string name, string[] tokens) in candidate.Names)
            {
                foreach (string[] deviceTokens in deviceTokenSets)
                {
                    double score = Score(deviceTokens, tokens);
                    if (score > best.Score)
                    {
                        best = (score, name);
                    }
                }
            }

            // This floor keeps every candidate that could fall inside the runner-up window of a
            // passing top score.
            if (best.Score >= FuzzyMinScore - FuzzyRunnerUpMargin)
            {
                scored.Add((candidate.Destination, best.Score, best.Name));
            }
        }

        if (scored.Count == 0)
        {
            return (null, null);
        }

        (Destination Destination, double Score, string Name) top = scored.MaxBy(s => s.Score);
        if (top.Score < FuzzyMinScore)
        {
            return (null, null);
        }

        HashSet<Destination> hits = new(DestinationComparer.Instance);
        // The window includes the top entry itself, and the comparer collapses several entries in
        // the same place into one hit.
        foreach ((Destination Destination, double Score, string Name) s in scored.Where(s => s.Score >= top.Score - FuzzyRunnerUpMargin))
        {
            hits.Add(s.Destination);
        }

        // A non-null name here is what turns a single hit into SoundMatchKind.Similar rather than
        // Exact.
        return (hits, top.Name);
    }

    /// <summary>
    /// Order matters: the category alias applies first, so subcategory aliases are keyed by the
    /// aliased category name.
    /// </summary>
    private static (string Category, string SubCategory) ApplyLayoutRules(string category, string subCategory, IReadOnlyList<string> categoryNames)
    {
        if (CategoryAliases.TryGetValue(category, out string? categoryAlias))
        {
            category = categoryAlias;
        }

        if (SubCategoryAliases.TryGetValue(category + "\x01" + subCategory, out string? subCategoryAlias))
        {
            subCategory = subCategoryAlias;
        }

        // A nested category with no subcategory, or one naming its parent, is filed as a
        // subcategory under that parent.
        if (CategoryNesting.TryGetValue(category, out string? parent))
        {
            if (subCategory.Length == 0 || SameName(subCategory, parent))
            {
                return (parent, category);
            }
        }

        // A subcategory that names another top-level category moves the entry there:
        // "Birds"/"Owls" with a category "Owl" gives ("Owl", "").
        if (subCategory.Length > 0 && !SameName(subCategory, category))
        {
            string? moved = categoryNames.FirstOrDefault(c => SameName(c, subCategory));
            if (moved is not null)
            {
                return (moved, string.Empty);
            }
        }

        // A subcategory repeating its category is dropped: "Birds"/"Bird" gives ("Birds", "").
        return subCategory.Length > 0 && SameName(subCategory, category) ? (category, string.Empty) : (category, subCategory);
    }

    private static bool SameName(string a, string b)
    {
        static string Key(string s)
        {
            // Keys of three characters or fewer keep a final s, so "bus" stays "bus".
            string key = new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            // Collapse simple plural/singular ("Kiwi" vs "Kiwis", already lowercase here).
            return key.Length > 3 && key.EndsWith('s') ? key[..^1] : key;
        }

        return Key(a) == Key(b);
    }

    /// <summary>
    /// The prefix is three characters plus a space, hence four removed: "123 Crow Call" gives "Crow
    /// Call", while "MFK Crow" stays whole.
    /// </summary>
    private static string Strip(string name) => CatalogPrefix.IsMatch(name) ? name[4..] : name;

    /// <summary>
    /// Lowercasing here is what makes the ordinal dictionaries match regardless of case.
    /// </summary>
    private static string Normalize(string name) => NameRules.SanitizeName(name, MaxNameLength).Trim().ToLowerInvariant();

    private static string FullKey(string name) => Normalize(name);

    private static string StrippedKey(string name) => Normalize(Strip(name));

    private static string CleanName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? string.Empty : NameRules.SanitizeName(name, 100);

    private static HashSet<Destination>? Lookup(Dictionary<string, HashSet<Destination>> index, string key) =>
        index.TryGetValue(key, out HashSet<Destination>? set) ? set : null;

    private static void AddToIndex(Dictionary<string, HashSet<Destination>> index, string key, Destination destination)
    {
        // A name that normalizes to nothing is not indexed, so it can never produce an exact hit.
        if (key.Length == 0)
        {
            return;
        }

        if (!index.TryGetValue(key, out HashSet<Destination>? set))
        {
            set = new(DestinationComparer.Instance);
            index[key] = set;
        }

        set.Add(destination);
    }
}
