namespace NorneRa.Core.Sounds;

/// <summary>An inclusive run of free sound-file numbers.</summary>
public readonly record struct NumberRange(int Start, int End)
{
    public int Count => End - Start + 1;

    /// <summary>A single number, or an inclusive range.</summary>
    public string Describe() => Start == End ? Start.ToString("D3") : $"{Start:D3}-{End:D3}";
}

/// <summary>
/// Finds the free sound-file numbers between the numbers already in use.
/// </summary>
public static class NumberGaps
{
    /// <summary>Every free run between 000 and the highest number in use.</summary>
    public static IReadOnlyList<NumberRange> Find(IEnumerable<int> numbersInUse)
    {
        HashSet<int> inUse = numbersInUse.ToHashSet();
        var ranges = new List<NumberRange>();
        // Without this, Max() would throw on an empty set.
        if (inUse.Count == 0)
        {
            return ranges;
        }

        int? start = null;
        // The upper bound is the highest number in use, so a gap can never run past it and the
        // loop ends on a used number; {0, 3, 7} gives 001-002 and 004-006.
        for (int n = 0; n <= inUse.Max(); n++)
        {
            if (!inUse.Contains(n))
            {
                // Keeps the first free number of the current run; later free numbers leave it
                // alone.
                start ??= n;
            }
            else if (start is { } s)
            {
                ranges.Add(new NumberRange(s, n - 1));
                start = null;
            }
        }

        return ranges;
    }

    /// <summary>The ranges as a comma-separated list, e.g. "650-799, 900-940".</summary>
    public static string Describe(IEnumerable<NumberRange> ranges) =>
        string.Join(", ", ranges.Select(r => r.Describe()));
}
