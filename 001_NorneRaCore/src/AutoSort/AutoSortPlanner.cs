using NorneRa.Core.Editing;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// Builds an <see cref="AutoSortPlan"/>: each matched sound goes to the group its category and sub-category point to.
/// Small groups are pooled into a catch-all. When there are still more groups than the device has categories,
/// groups are merged within a category first and within a family after that.
/// See <see cref="AutoSortGroups"/> for where each match is sent.
/// </summary>
public static class AutoSortPlanner
{
    /// <summary>
    /// The category that collects every sound that matches nothing.
    /// </summary>
    public const string UnsortedName = "Unsorted";

    /// <summary>
    /// A group with fewer sounds than this is pooled into its category's catch-all instead of getting its own name.
    /// </summary>
    public const int DefaultMinGroupSize = 3;

    /// <param name="layout">The connected device; its real category limits decide how much merging is needed.</param>
    /// <param name="matcher">The sound dictionary driving the grouping.</param>
    public static AutoSortPlan Plan(DeviceLayout layout, SoundMatcher matcher, int minGroupSize = DefaultMinGroupSize) =>
        Plan(layout.Slots.OfType<LayoutSound>(), matcher, layout.Profile.MaxCategories, layout.Profile.MaxCategoryNameLength,
            layout.Profile.MaxCategoryEntries, minGroupSize);

    /// <summary>
    /// The layout its limits would produce, with warnings for whatever would not fit.
    /// </summary>
    public static AutoSortPlan Plan(IEnumerable<LayoutSound> sounds, SoundMatcher matcher, int maxCategories, int maxNameLength,
        int maxEntries = int.MaxValue, int minGroupSize = DefaultMinGroupSize)
    {
        // The input is materialized once because it is counted more than once and the caller may
        // pass a lazy sequence.
        List<LayoutSound> all = sounds.ToList();
        Dictionary<(string, string), Bucket> byGroup = new();
        List<LayoutSound> unmatched = new();
        List<(LayoutSound Sound, string MatchedName, Bucket Target)> similar = new();
        int exact = 0, similarCount = 0, ambiguous = 0, guessed = 0, missed = 0;

        foreach (LayoutSound s in all)
        {
            // Ambiguous matches are not passed to the guesser, so they always land in Unsorted.
            SoundMatch m = matcher.Match(s.Name);

            // A sound the dictionary doesn't know gets a second chance from its factory name.
            SoundMatch? guess = m.Kind == SoundMatchKind.Unmatched ? FactorySoundGuesser.Guess(s.Name) : null;
            if (guess != null)
            {
                m = guess;
            }

            switch (m.Kind)
            {
                case SoundMatchKind.Exact or SoundMatchKind.Similar or SoundMatchKind.Guessed:
                {
                    AutoSortGroups.Group destination = AutoSortGroups.Apply(m.Category, m.SubCategory);
                    (string CatKey, string SubKey) idKey = (destination.Category.ToLowerInvariant(), destination.SubCategory.ToLowerInvariant());
                    if (!byGroup.TryGetValue(idKey, out Bucket? bucket))
                    {
                        (int family, int within) = AutoSortOrder.PositionOf(destination.Category);
                        // A destination's Name, when set, becomes the fixed name used later
                        // instead of one built from category and sub-category.
                        bucket = new Bucket(destination.Category, destination.SubCategory) { Family = family, Within = within, FixedName = destination.Name };
                        bucket.Labels.Add(Label(destination.Category, destination.SubCategory));
                        byGroup[idKey] = bucket;
                    }
                    bucket.Sounds.Add(s);
                    if (m.Kind == SoundMatchKind.Exact)
                    {
                        exact++;
                    }
                    else if (m.Kind == SoundMatchKind.Guessed)
                    {
                        guessed++;
                    }
                    else
                    {
                        similarCount++;
                        // A Similar match always carries SimilarTo; the empty name only satisfies
                        // the nullable type.
                        similar.Add((s, m.SimilarTo ?? "", bucket));
                    }

                    break;
                }
                case SoundMatchKind.Ambiguous:
                    // Ambiguous sounds are counted apart from missed ones, but both go to
                    // Unsorted.
                    ambiguous++;
                    unmatched.Add(s);
                    break;
                default:
                    missed++;
                    unmatched.Add(s);
                    break;
            }
        }

        // --- Make the groups fit the device's categories -----------------------------------------------------------
        // Small groups are pooled first. While there are still too many, groups of one category are merged into its
        // catch-all, and only then groups of one family. Unsorted keeps a category of its own when it is needed.
        int usable = maxCategories - (unmatched.Count > 0 ? 1 : 0);
        // Unsorted is left out of this list. The usable count above reserves it a slot only when
        // some sound went unmatched.
        List<Bucket> buckets = byGroup.Values.ToList();
        FoldSmallGroups(buckets, minGroupSize);
        bool overflow = false;
        // Each pass pools at least one group away: a new catch-all takes two groups and adds one,
        // and an existing one takes one. So the loop always ends. Merging within a category is
        // tried before merging within a family on every pass.
        while (buckets.Count > usable)
        {
            if (!TryFold(buckets, b => b.Category.ToLowerInvariant(), isFamilyLevel: false)
                && !TryFold(buckets, b => b.Family.ToString(), isFamilyLevel: true))
            {
                // No category or family has anything left to pool. The plan is still returned,
                // with more categories than the device holds, and CouldNotFit is set.
                overflow = true;
                break;
            }
        }

        List<Bucket> ordered = buckets
            .OrderBy(b => b.Family).ThenBy(b => b.Within).ThenBy(b => b.Sub, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // --- Names: one unique name per category ---------------------------------------------------------------------
        HashSet<string> taken = new(StringComparer.OrdinalIgnoreCase) { UnsortedName };
        // Groups that keep their own names are named first, so the catch-all names below can avoid
        // them. Seeding taken with Unsorted keeps every group off that name, ignoring case.
        foreach (Bucket b in ordered.Where(b => !b.IsOther))
        {
            // A group with a fixed name keeps it as far as it fits; any other is shortened from its category and sub-category.
            b.Name = b.FixedName is { } fixedName
                ? AutoSortNames.Exact(fixedName, maxNameLength, taken.Contains)
                : AutoSortNames.Fit(b.Category, b.Sub, maxNameLength, taken.Contains);
            taken.Add(b.Name);
        }

        // Catch-alls are named after the groups that keep their own names.
        List<Bucket> others = ordered.Where(b => b.IsOther).ToList();
        foreach (Bucket other in others)
        {
            // A category catch-all whose category has no named group left takes the plain category
            // name. Otherwise it would only ever get a tag-based "other" name.
            if (other.IsCategoryOther && !ordered.Any(b => !b.IsOther && SameCategory(b, other)))
            {
                // Nothing else carries this category's name, so the catch-all takes the plain category name.
                other.Name = AutoSortNames.Fit(other.Category, "", maxNameLength, taken.Contains);
            }
            else
            {
                string stem = other.IsFamilyOther ? AutoSortOrder.Families[other.Family].Tag : AutoSortNames.TagFor(other.Category);
                other.Name = AutoSortNames.OtherName(stem, maxNameLength, taken.Contains);
            }
            taken.Add(other.Name);
        }

        // A family's catch-all comes after the rest of its family, and a category's catch-all after the rest of its category.
        List<Bucket> placed = ordered.OrderBy(b => b.Family).ThenBy(b => b.IsFamilyOther ? 1 : 0)
            .ThenBy(b => b.Within).ThenBy(b => b.IsCategoryOther ? 1 : 0).ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Unsorted is appended after every matched category, so it is always last.
        List<PlannedCategory> categories = placed.Select(b => new PlannedCategory(b.Name, Alphabetical(b.Sounds))).ToList();
        if (unmatched.Count > 0)
        {
            categories.Add(new PlannedCategory(UnsortedName, Alphabetical(unmatched)));
        }

        // Merges list the joins that actually happened in the finished layout.
        List<string> merges = placed.Where(b => b.IsOther).Select(b => $"\"{b.Name}\" combines {b.Labels.Count} small groups: {string.Join(", ", b.Labels)}.").ToList();
        List<string> warnings = new();
        // The count includes unmatched sounds, since they take entries in Unsorted too.
        if (all.Count > maxEntries)
        {
            warnings.Add($"The device has {all.Count} sounds but its remote keeps only {maxEntries} category entries, so the rest won't be listed in any category.");
        }

        return new AutoSortPlan
        {
            Categories = categories,
            TotalSounds = all.Count,
            ExactCount = exact,
            SimilarCount = similarCount,
            AmbiguousCount = ambiguous,
            UnmatchedCount = missed,
            GuessedCount = guessed,
            SimilarMatches = similar.Select(s => new SimilarMatch(s.Sound, s.MatchedName, s.Target.Final.Name)).ToList(),
            Merges = merges,
            CouldNotFit = overflow,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// The sounds headed for one category: either a matched group, or a catch-all that pools several of them.
    /// </summary>
    private sealed class Bucket
    {
        public Bucket(string category, string sub)
        {
            Category = category;
            Sub = sub;
            Sounds = new List<LayoutSound>();
            Labels = new List<string>();
            Name = "";
        }

        public string Category { get; }
        public string Sub { get; }
        public int Family { get; set; }
        public int Within { get; set; }
        public List<LayoutSound> Sounds { get; }

        /// <summary>A catch-all pooling groups of one category.</summary>
        public bool IsCategoryOther { get; set; }

        /// <summary>A catch-all pooling groups of one family.</summary>
        public bool IsFamilyOther { get; set; }

        public bool IsOther => IsCategoryOther || IsFamilyOther;
        public List<string> Labels { get; }
        public string? FixedName { get; init; }
        public string Name { get; set; }

        /// <summary>The catch-all this group was pooled into, if any.</summary>
        public Bucket? PooledInto { get; set; }

        /// <summary>The group that holds this group's sounds in the finished layout.</summary>
        public Bucket Final => PooledInto?.Final ?? this;
    }

    /// <summary>
    /// Pools each category's groups that are smaller than <paramref name="minSize"/> into that category's catch-all.
    /// A new catch-all is only started for at least two small groups; an existing one takes even a single group.
    /// </summary>
    private static void FoldSmallGroups(List<Bucket> list, int minSize)
    {
        // The list is copied because FoldInto adds and removes buckets in the list while this loop
        // runs.
        foreach (IGrouping<string, Bucket> byCategory in list.ToList().GroupBy(b => b.Category.ToLowerInvariant()))
        {
            List<Bucket> siblings = byCategory.ToList();
            Bucket? other = siblings.FirstOrDefault(b => b.IsCategoryOther);
            List<Bucket> small = siblings.Where(b => !ReferenceEquals(b, other) && b.Sounds.Count < minSize).ToList();

            // One small group alone is not worth a new catch-all, since that would only rename it.
            if (small.Count >= (other == null ? 2 : 1))
            {
                FoldInto(list, small, other, false);
            }
        }
    }

    /// <summary>
    /// Pools the smallest groups of one shape (same category, or same family) into that shape's catch-all, one merge per call.
    /// Returns false when nothing could be merged.
    /// </summary>
    private static bool TryFold(List<Bucket> list, Func<Bucket, string> keyOf, bool isFamilyLevel)
    {
        (List<Bucket> Pooled, Bucket? Other, int Score, int Family)? best = null;

        foreach (IGrouping<string, Bucket> group in list.GroupBy(keyOf))
        {
            List<Bucket> members = group.ToList();
            Bucket? other = members.FirstOrDefault(b => isFamilyLevel ? b.IsFamilyOther : b.IsCategoryOther);

            // Folding into a catch-all that's already there takes one group; starting a new one takes two.
            List<Bucket> fold = members.Where(b => !ReferenceEquals(b, other)).OrderBy(b => b.Sounds.Count).ToList();
            int minimumMembers = other == null ? 2 : 1;
            if (fold.Count < minimumMembers)
            {
                continue;
            }

            // Only the groups that would actually move are scored. With an existing catch-all and
            // groups of 1 and 4 sounds, the score is 1. Without one and groups of 2, 3 and 5, it
            // is 2 + 3 = 5.
            int score = fold.Take(minimumMembers).Sum(b => b.Sounds.Count);
            int family = members[0].Family;
            // The lowest score wins. On a tie the higher family index wins, so later families are
            // merged before earlier ones.
            if (best == null || score < best.Value.Score || (score == best.Value.Score && family > best.Value.Family))
            {
                best = (fold.Take(minimumMembers).ToList(), other, score, family);
            }
        }

        if (best == null)
        {
            return false;
        }

        FoldInto(list, best.Value.Pooled, best.Value.Other, isFamilyLevel);
        return true;
    }

    private static void FoldInto(List<Bucket> list, List<Bucket> sources, Bucket? target, bool isFamilyLevel = false)
    {
        if (target == null)
        {
            // A new catch-all takes its Category, Family and Within from the first source. At
            // family level, that is the smallest group pooled, and it decides where the catch-all
            // sorts and which category it reports.
            Bucket first = sources[0];
            target = new Bucket(first.Category, "") { Family = first.Family, Within = first.Within };
            if (isFamilyLevel)
            {
                target.IsFamilyOther = true;
            }
            else
            {
                target.IsCategoryOther = true;
            }

            list.Add(target);
        }

        foreach (Bucket b in sources)
        {
            target.Sounds.AddRange(b.Sounds);
            target.Labels.AddRange(b.Labels);
            b.PooledInto = target;
            // Bucket does not override Equals, so this removes that exact instance.
            list.Remove(b);
        }
    }

    private static bool SameCategory(Bucket a, Bucket b) => string.Equals(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);

    private static string Label(string category, string sub) => sub.Length == 0 ? category : $"{category}: {sub}";

    /// <summary>
    /// Sounds sorted by name, ignoring case.
    /// </summary>
    private static List<LayoutSound> Alphabetical(IEnumerable<LayoutSound> sounds) => sounds.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
}
