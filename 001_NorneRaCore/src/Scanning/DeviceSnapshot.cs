using NorneRa.Core.Categories;
using NorneRa.Core.Devices;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Scanning;

/// <summary>A problem found while scanning a device.</summary>
public sealed record DeviceIssue(
    IssueSeverity Severity,
    IssueCode Code,
    string Message,
    string? File = null,
    int? SoundNumber = null);

/// <summary>The texts the scanner needs from a device — everything it reads
/// from disk, already read.</summary>
/// <param name="FileSizes">Optional size of each file in bytes, keyed by
/// file name.</param>
public sealed record DeviceContents(
    IReadOnlyList<string> FileNames,
    string? CategoriesText,
    IReadOnlyDictionary<string, string> FoxCastTexts,
    IReadOnlyDictionary<string, long>? FileSizes = null);

/// <summary>A FoxCast file that was read from the device.</summary>
public sealed record FoxCastEntry(string FileName, int Slot, FoxCastScript Script);

/// <summary>Everything a scan found out about a device.</summary>
public sealed class DeviceSnapshot
{
    /// <summary>
    /// The profile decides which of categories and FoxCast the scan reads at all.
    /// </summary>
    public required DeviceProfile Profile { get; init; }
    public required IReadOnlyList<SoundFileName> Sounds { get; init; }
    /// <summary>
    /// Null when the profile has no categories or the device has no categories file.
    /// </summary>
    public CategoriesDocument? Categories { get; init; }
    public required IReadOnlyList<FoxCastEntry> FoxCasts { get; init; }
    /// <summary>
    /// Problems are collected here rather than thrown, so one scan reports all of them at once.
    /// </summary>
    public required IReadOnlyList<DeviceIssue> Issues { get; init; }

    /// <summary>Size of each file on disk in bytes, keyed by file name.</summary>
    public IReadOnlyDictionary<string, long> FileSizes { get; init; } =
        new Dictionary<string, long>();
}
