namespace NorneRa.Core.Printing;

/// <summary>
/// Letter pages of labels, in points from the first page's top: the frames to cut along and the text inside them.
/// Each page lies <see cref="Tx5lrLabels.PageHeight"/> below the one before.
/// </summary>
public sealed record LabelSheet(string Title, IReadOnlyList<LabelRect> Rects, IReadOnlyList<LabelText> Texts);
