namespace NorneRa.Core.Printing;

/// <summary>A rectangle drawn on the label sheet; points from the first page's top-left corner.</summary>
public sealed record LabelRect(double X, double Y, double Width, double Height);
