namespace NorneRa.App.ViewModels;

/// <summary>
/// One chip of the playable formats: a format label such as WAV, or the "|" divider between two.
/// </summary>
public sealed record FormatToken(string Text, bool IsSeparator);
