/*
 * A dropped folder's path, its display name and the sound files found directly in it.
 */
namespace NorneRa.Core.Editing;

public sealed record DroppedFolder(string Path, string Name, IReadOnlyList<SourceFile> Files);
