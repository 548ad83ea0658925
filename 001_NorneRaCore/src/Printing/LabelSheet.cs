namespace NorneRa.Core.Printing;

/// <summary>A page of labels, in points: the frames to cut along and the text inside them.</summary>
public sealed record LabelSheet(string Title, IReadOnlyList<LabelRect> Rects, IReadOnlyList<LabelText> Texts);
