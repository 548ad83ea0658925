using System.Text;
using NorneRa.Core.Devices;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Tx1000;

/// <summary>
/// What the TX-1000 needs before it will recognise a pack of sounds: not
/// just the sound files, but a list of them (and matching sequences)
/// written out as a plain text file in a very specific layout.
///
/// The layout starts with "V2" and two counts, then one line per sound,
/// the literal word FILELIST END, more lines for sequences, and finally
/// SEQLIST END.
/// </summary>
public static class Tx1000Update
{
    /// <summary>
    /// The file name the TX-1000 looks for.
    /// </summary>
    public const string SoundListFileName = "snd_list.fls";

    /// <summary>
    /// The volume label of the TX-1000 itself when it mounts as a drive:
    /// a drive with this label is the remote a pending update is sent to,
    /// not a device.
    /// </summary>
    public const string RemoteVolumeLabel = "TX1000";

    private const string FileListEnd = "FILELIST END";
    private const string SeqListEnd = "SEQLIST END";

    /// <summary>
    /// Whether a volume label belongs on a stick the TX-1000 reads
    /// directly.
    ///
    /// Compared ignoring case: a label retyped by hand is no less true
    /// for being lower case.
    /// </summary>
    public static bool IsRemoteLabel(string? volumeLabel)
    {
        // Surrounding spaces are ignored, and a null label never matches.
        return string.Equals(
            volumeLabel?.Trim(), RemoteVolumeLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the sound list text from the sounds and sequences already
    /// found on a device. Sound file names are written without their
    /// extension, one per line and in the order given — callers are
    /// expected to pass them sorted by sound number.
    /// </summary>
    public static string BuildSoundList(IReadOnlyList<string> soundFileNames, IReadOnlyList<string> sequenceFileNames)
    {
        var sb = new StringBuilder();

        // The counts come from the same lists that are written below, so they always match the
        // line count. For example, three sounds and one sequence give "V2 3 1". Lines always end
        // in '\n', whatever the platform.
        sb.Append("V2 ").Append(soundFileNames.Count).Append(' ').Append(sequenceFileNames.Count).Append('\n');

        foreach (var sound in soundFileNames)
            sb.Append(WithoutExtension(sound)).Append('\n');

        sb.Append(FileListEnd).Append('\n');

        foreach (var sequence in sequenceFileNames)
            sb.Append(WithoutExtension(sequence)).Append('\n');

        sb.Append(SeqListEnd).Append('\n');

        return sb.ToString();
    }

    /// <summary>
    /// Builds the package from everything found on a device. Returns null
    /// when there is nothing to update *with* — which is not an error, it
    /// just means the stick holds no usable sounds.
    /// </summary>
    public static Tx1000UpdatePackage? FromDevice(DeviceProfile profile, string deviceRoot, DateTime? now = null)
    {
        var contents = DeviceContentsReader.Read(profile, deviceRoot);

        // Names that fail to parse or whose number is at or above SlotCount become the default
        // tuple and are dropped. When two files share a number, DistinctBy keeps the first after
        // sorting, so the name that sorts first ignoring case wins.
        var sounds = contents.FileNames
            .Select(name => (SoundFileName.TryParse(name, out var parsed) && parsed!.Number < profile.SlotCount)
                ? (Parsed: parsed, Name: name)
                : default)
            .Where(x => x.Parsed is not null)
            .OrderBy(x => x.Parsed!.Number)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .DistinctBy(x => x.Parsed!.Number)
            .ToList();

        // Only an empty sound list gives null. A stick with sounds but no sequences still yields a
        // package, with a sequence count of zero.
        if (sounds.Count == 0)
            return null;

        // Same rule as for sounds: an unparsed name leaves FileName null and is dropped before the
        // slot check, and for a repeated number the first name ignoring case is kept.
        var sequences = contents.FoxCastTexts.Keys
            .Select(name => FoxCastFile.TryParseFileName(name, out var number, out _)
                ? (Number: number, FileName: name)
                : default)
            .Where(x => x.FileName is not null && x.Number < profile.FoxCastSlotCount)
            .OrderBy(x => x.Number)
            .ThenBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
            .DistinctBy(x => x.Number)
            .ToList();

        var text = BuildSoundList(
            sounds.Select(s => s.Name).ToList(),
            sequences.Select(s => s.FileName).ToList());

        // Gaps are checked only among the sound numbers kept above. Passing now gives a fixed
        // timestamp; otherwise local time is used.
        return new Tx1000UpdatePackage(
            SoundListText: text,
            CategoriesText: contents.CategoriesText,
            SoundCount: sounds.Count,
            SequenceCount: sequences.Count,
            HasGaps: NumberGaps.Find(sounds.Select(s => s.Parsed!.Number)).Count > 0,
            UnitName: profile.DisplayName,
            CreatedAt: now ?? DateTime.Now);
    }

    private static string WithoutExtension(string fileName)
    {
        // Only the last extension and any directory part are removed, so "a.b.wav" becomes "a.b".
        return Path.GetFileNameWithoutExtension(fileName);
    }
}

/// <summary>Everything needed to update a TX-1000 from a computer.</summary>
public sealed record Tx1000UpdatePackage(
    string SoundListText,
    string CategoriesText,
    int SoundCount,
    int SequenceCount,
    bool HasGaps,
    string UnitName,
    DateTime CreatedAt);
