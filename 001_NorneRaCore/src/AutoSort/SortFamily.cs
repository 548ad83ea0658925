using System.Collections.Generic;

namespace NorneRa.Core.AutoSort;

/// <summary>
/// One family in <see cref="AutoSortOrder.Families"/>: its display name, a short tag, and the
/// library categories that belong to it, in display order.
/// </summary>
public sealed record SortFamily(string Name, string Tag, IReadOnlyList<string> ApiCategories);
