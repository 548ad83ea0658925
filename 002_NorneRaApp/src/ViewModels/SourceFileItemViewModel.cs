using NorneRa.Core.Editing;

namespace NorneRa.App.ViewModels;

/// <summary>
/// One file of the source folder as the Sounds page lists it.
/// </summary>
public sealed class SourceFileItemViewModel(SourceFile file) : ViewModelBase
{
    /// <summary>The file as the source folder listing found it.</summary>
    public SourceFile File { get; } = file;

    /// <summary>The file's name with its extension.</summary>
    public string FileName => File.FileName;
}
