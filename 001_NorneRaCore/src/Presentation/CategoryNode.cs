using NorneRa.Core.Editing;

namespace NorneRa.Core.Presentation;

/// <summary>One category of the tree, or the group of numbers listed before the first category.</summary>
/// <param name="Name">The category's name.</param>
/// <param name="IsLeadingGroup">The numbers before the first category name, which belong to no category.</param>
/// <param name="Source">The layout's category, or null for a scan or the leading group.</param>
/// <param name="Entries">The category's lines, in file order.</param>
public sealed record CategoryNode(
    string Name,
    bool IsLeadingGroup,
    LayoutCategory? Source,
    IReadOnlyList<CategoryEntry> Entries);
