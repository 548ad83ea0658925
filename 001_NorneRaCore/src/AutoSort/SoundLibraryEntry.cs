namespace NorneRa.Core.AutoSort;

/// <summary>One sound of the vendor's sound library: its file name and where the library files it.</summary>
/// <param name="FileName">The sound's file name in the library.</param>
/// <param name="Category">The library category, e.g. "Fox".</param>
/// <param name="SubCategory">The library sub-category, or empty.</param>
/// <param name="DisplayName">The name the library shows for the sound.</param>
public sealed record SoundLibraryEntry(string FileName, string Category, string SubCategory, string DisplayName);
