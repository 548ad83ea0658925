/*
 * Collects the result of one drop: loose files, folders with their files, and messages for skipped
 * input.
 */
namespace NorneRa.Core.Editing;

public sealed class DropBatch
{
    public List<SourceFile> Files { get; } = new();

    public List<DroppedFolder> Folders { get; } = new();

    public List<string> Skipped { get; } = new();

    public IEnumerable<SourceFile> AllFiles => Files.Concat(Folders.SelectMany(f => f.Files));
}
