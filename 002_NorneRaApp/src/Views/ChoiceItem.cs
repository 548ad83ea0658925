namespace NorneRa.App.Views;

/// <summary>
/// Immutable pairing of an integer index with text; equality compares both values.
/// </summary>
public sealed record ChoiceItem(int Index, string Text);
