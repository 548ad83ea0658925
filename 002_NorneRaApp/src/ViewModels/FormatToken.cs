namespace NorneRa.App.ViewModels;

/// <summary>
/// A piece of text in a format being written, flagged when it is a separator.
/// </summary>
public sealed record FormatToken(string Text, bool IsSeparator);
