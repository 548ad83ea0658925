namespace NorneRa.Core.AutoSort;

/// <summary>The outcome of loading the sound library.</summary>
/// <param name="Entries">The library's sounds, or null when it couldn't be loaded.</param>
/// <param name="ErrorMessage">Why loading failed; null on success.</param>
/// <param name="SourceDescription">Where the entries came from, for the Auto Sort dialog
/// ("the online sound library", "the saved copy of the sound library from …").</param>
public sealed record SoundLibraryLoadResult(
    IReadOnlyList<SoundLibraryEntry>? Entries,
    string? ErrorMessage,
    string SourceDescription);
