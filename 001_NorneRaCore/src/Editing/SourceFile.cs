/*
 * One candidate sound file with its cleaned name, size and playability.
 */
namespace NorneRa.Core.Editing;

public sealed record SourceFile(
    string Path,
    string FileName,
    string Name,
    string Extension,
    long SizeBytes,
    SourceFileKind Kind);
