namespace NorneRa.Core.Printing;

/// <summary>A line of text on the label sheet; <paramref name="Y"/> is its baseline, in points from the first page's top.</summary>
public sealed record LabelText(string Text, double X, double Y, double Size, LabelFont Font = LabelFont.Regular);
