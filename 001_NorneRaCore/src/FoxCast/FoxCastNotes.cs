using NorneRa.Core.Sounds;

namespace NorneRa.Core.FoxCast;

/// <summary>
/// Plain-language messages about a sequence - what it needs, what the device will do, and
/// problems that are worth showing the user.
/// </summary>
public static class FoxCastNotes
{
    /// <summary>The gaps in what a machine's sequence list points at.</summary>
    public static IReadOnlyList<NumberRange> FindGaps(IEnumerable<int> slotsInUse) =>
        NumberGaps.Find(slotsInUse);

    /// e.g. "S05-S08, S12".
    public static string DescribeSlots(IEnumerable<NumberRange> ranges) =>
        string.Join(", ", ranges.Select(r => r.Start == r.End ? $"S{r.Start:D2}" : $"S{r.Start:D2}-S{r.End:D2}"));

    /// <summary>
    /// Uses "is" only for a single gap of one number, as in "S05 is missing". Any other gap list,
    /// such as "S05-S08", takes "are".
    /// </summary>
    public static string GapMessage(string modelName, IReadOnlyList<NumberRange> gaps) =>
        $"{modelName} needs sequences numbered without gaps from S00. {DescribeSlots(gaps)} {(gaps.Count == 1 && gaps[0].Count == 1 ? "is" : "are")} missing, " +
        $"so any sequence after the gap can't be selected and a jukebox stops there.";

    /// <summary>
    /// When slot equals firstSlot, the sequence is the only one, so jukebox replays it rather than
    /// wrapping.
    /// </summary>
    public static string JukeboxWrapsMessage(int slot, int firstSlot) => slot == firstSlot
        ? "Jukebox mode plays the next sequence. This is the only sequence, so it plays again."
        : $"Jukebox mode plays the next sequence. This is the last one, so it goes back to the first (S{firstSlot:D2}).";

    /// <summary>
    /// Assumes steps is greater than max; steps 120 with max 100 reports 20 ignored. endingBeyond
    /// only picks the closing words.
    /// </summary>
    public static string TooManyStepsMessage(int steps, int max, bool endingBeyond) =>
        $"The sequence has {steps} steps; the unit reads only the first {max}, so the other {steps - max} are ignored" +
        (endingBeyond ? " (including the ending)." : ".");
}
