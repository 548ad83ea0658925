using NorneRa.Core.Devices;

namespace NorneRa.Core.Scanning;

/// <summary>Helpers for showing equivalent <see cref="DeviceIssue"/>s in a
/// compact form.</summary>
public static class IssueGrouping
{
    /// <summary>How many numbers a preview lists before the rest collapse into "…".</summary>
    public const int CollapseAbove = 5;

    /// <summary>A short, comma-separated preview of sound numbers — up to
    /// five, "…" for the rest.</summary>
    public static string Preview(IEnumerable<int> numbers)
    {
        // The input is materialised once so it can be both previewed and counted. Example: seven
        // numbers 1 to 7 give "001, 002, 003, 004, 005, …".
        var all = numbers.ToList();
        return string.Join(", ", all.Take(CollapseAbove).Select(n => n.ToString("D3")))
            + (all.Count > CollapseAbove ? ", …" : "");
    }
}
