using NorneRa.Core.FoxCast;
using NorneRa.Core.Sounds;

namespace NorneRa.Core.Editing;

/// <summary>
/// One step of a sequence: a command, its argument, and for a sound step the sound it plays.
/// </summary>
public sealed partial record LayoutStep(
    string Command,
    string? Argument = null,
    LayoutSound? Sound = null,
    int? DanglingNumber = null,
    string? Comment = null,
    string? CommentsBefore = null)
{
    /// <summary>How many times a sound step plays. Anything that is not a plain count reads
    /// as once.</summary>
    public int Times =>
        IsSoundStep && int.TryParse(Argument, out var count) ? count : 1;

    /// <summary>The numeric argument of a non-sound step, or null when there is none.</summary>
    public int? Value =>
        !IsSoundStep && int.TryParse(Argument, out var number) ? number : null;

    /// <summary>A sound step playing <paramref name="sound"/>; the argument is left out when it plays once.</summary>
    public static LayoutStep Play(LayoutSound sound, int times = 1) =>
        new(FoxCastLine.SoundCommand,
            times == 1 ? null : times.ToString(),
            sound);

    /// <summary>Any other step, command upper-cased.</summary>
    public static LayoutStep Of(string command, params int[] args) =>
        new(command.ToUpperInvariant(), args.Length == 0 ? null : string.Join(' ', args));
}

/// <summary>An editable sequence.</summary>
public sealed class LayoutSequence
{
    /// <summary>In play order.</summary>
    public List<LayoutStep> Steps { get; } = [];

    /// <summary>The file this sequence was read from, or null for a new sequence.</summary>
    public string? OriginalFileName { get; }

    /// <summary>The slot it was read from, or null for a new sequence.</summary>
    public int? OriginalSlot { get; }

    /// <summary>
    /// Supply originalFileName and originalSlot together for a sequence read from a source; IsNew
    /// depends only on originalFileName.
    /// </summary>
    internal LayoutSequence(string name, string? originalFileName = null, int? originalSlot = null,
        FoxCastScript? original = null)
    {
        // Name can be changed later through its internal setter, while OriginalName stays as read,
        // so the two can be compared to see whether a sequence was renamed.
        Name = name;
        // The slot is kept beside the file name so a save can find the place the sequence came
        // from.
        OriginalFileName = originalFileName;
        OriginalSlot = originalSlot;
        // OriginalName is set only when there is a source file, so a new sequence keeps a null
        // OriginalName even though it has a Name.
        OriginalName = originalFileName is null ? null : name;
        // The script is kept as it was read, so trailing comments and the count of unreadable
        // lines stay available after editing.
        OriginalScript = original;
    }

    public string Name { get; internal set; }

    /// <summary>The name as read, when there was a source file. Null for a new
    /// sequence.</summary>
    public string? OriginalName { get; }

    /// <summary>What was read from the source.</summary>
    internal FoxCastScript? OriginalScript { get; }

    /// <summary>The trailing comments of the source script, or null when there is none.</summary>
    internal string? TrailingComments => OriginalScript?.TrailingComments;

    /// <summary>True for a sequence that has no source file.</summary>
    public bool IsNew => OriginalFileName is null;

    /// <summary>Lines in the source this was read from that could not be understood; zero
    /// when there is no source.</summary>
    public int UnreadableLineCount => OriginalScript?.Problems.Count ?? 0;
}

/// <summary>A sound of the layout, either already on the device or taken from a source
/// file.</summary>
public sealed class LayoutSound
{
    /// <summary>
    /// A device sound has OriginalNumber and OriginalFileName set and no SourcePath, and a new
    /// sound has only SourcePath. The two factories below are the only way to build either kind.
    /// </summary>
    private LayoutSound(string name, string extension, long? sizeBytes, int? originalNumber,
        string? originalFileName, string? sourcePath)
    {
        Name = name;
        Extension = extension;
        // May be null for a sound of either kind.
        SizeBytes = sizeBytes;
        OriginalNumber = originalNumber;
        OriginalFileName = originalFileName;
        SourcePath = sourcePath;
    }

    /// <summary>
    /// Name can be edited, but Extension and the original identity stay fixed.
    /// </summary>
    public string Name { get; internal set; }

    /// <summary>
    /// Fixed after creation, even though Name can be edited.
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// Null when the size is not known.
    /// </summary>
    public long? SizeBytes { get; }

    /// <summary>The number it had on the device, or null for a new sound.</summary>
    public int? OriginalNumber { get; }

    /// <summary>The file it was read from on the device, or null for a new sound.</summary>
    public string? OriginalFileName { get; }

    /// <summary>The source file a new sound is taken from, or null for a sound on the
    /// device.</summary>
    public string? SourcePath { get; }

    /// <summary>True for a sound that is not yet on the device.</summary>
    public bool IsNew => OriginalFileName is null;

    /// <summary>A sound already on the device.</summary>
    public static LayoutSound FromDevice(SoundFileName file, long? sizeBytes) =>
        new(file.Name, file.Extension, sizeBytes, file.Number, file.FileName, null);

    /// <summary>A sound taken from a source file.</summary>
    public static LayoutSound FromSource(string sourcePath, string name, string extension, long? sizeBytes) =>
        new(name, extension, sizeBytes, null, null, sourcePath);

    /// <summary>
    /// Name and Extension are joined with nothing between them, so Extension is expected to carry
    /// its own separator. For example, name "howl" with extension ".wav" gives "howl.wav".
    /// </summary>
    public override string ToString() => Name + Extension;
}

/// <summary>
/// One row of a category: either a reference to a sound, or a number that does not resolve
/// to one.
/// </summary>
public sealed class CategoryRef
{
    /// <summary>
    /// The private constructor with the To and Dangling factories keeps exactly one of Sound and
    /// DanglingNumber set.
    /// </summary>
    private CategoryRef(LayoutSound? sound, int? danglingNumber)
    {
        Sound = sound;
        DanglingNumber = danglingNumber;
    }

    /// <summary>The sound this row resolved to. Null exactly when DanglingNumber is
    /// set.</summary>
    public LayoutSound? Sound { get; }

    /// <summary>The number of a row that names nothing. Null exactly when Sound is
    /// set.</summary>
    public int? DanglingNumber { get; }

    /// <summary>A row that names a sound.</summary>
    public static CategoryRef To(LayoutSound sound) => new(sound, null);

    /// <summary>A row that names nothing.</summary>
    public static CategoryRef Dangling(int number) => new(null, number);
}

/// <summary>One category.</summary>
public sealed class LayoutCategory
{
    /// <summary>
    /// A category starts with no entries. Entries keeps rows in order and may hold the same sound
    /// more than once, since nothing here removes duplicates.
    /// </summary>
    public LayoutCategory(string name) => Name = name;

    /// <summary>The name as edited.</summary>
    public string Name { get; internal set; }

    /// <summary>
    /// Rows are added or removed in place, because the list is exposed directly with no copy.
    /// </summary>
    public List<CategoryRef> Entries { get; } = [];
}

/// <summary>One step of one save run.</summary>
public sealed record SaveStep(SaveStepKind Kind, string Description);

/// <summary>What a save reports.</summary>
public sealed class SaveResult
{
    /// <summary>The item that failed, or null on success.</summary>
    public SaveStep? FailedStep { get; internal set; }

    /// <summary>The failure for display, or null on success.</summary>
    public string? Error { get; internal set; }

    /// <summary>True when Error is not set.</summary>
    public bool Succeeded => Error is null;

    /// <summary>Every item that finished, in the order performed.</summary>
    public List<SaveStep> Completed { get; } = [];

    /// <summary>Every item that was never reached.</summary>
    public List<SaveStep> NotAttempted { get; } = [];

    /// <summary>Set when the save failed before anything was written.</summary>
    public bool FailedBeforeWriting { get; internal set; }

    /// <summary>Files the rollback could not remove.</summary>
    public List<StrandedFile> Stranded { get; } = [];
}

/// <summary>A file the rollback could not remove: the name it was written under and the
/// name it was meant to have.</summary>
public sealed record StrandedFile(string TempName, string IntendedName);

/// <summary>Checkpoint during the save: Done finished items out of Total, and Current, the
/// item being worked on.</summary>
public sealed record SaveProgress(int Done, int Total, string Current);
