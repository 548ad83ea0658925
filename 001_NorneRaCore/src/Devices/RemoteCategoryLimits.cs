namespace NorneRa.Core.Devices;

/// <summary>
/// The category memory layout of one remote.
/// </summary>
/// <param name="MaxCategories">
/// How many category slots the remote exposes.
/// </param>
/// <param name="MaxEntries">
/// How many sound numbers each category can hold.
/// </param>
/// <param name="NameLength">The category-name length, in characters.</param>
/// <param name="Overflow">
/// What the remote does with a category list that exceeds
/// <paramref name="MaxEntries"/>.
/// </param>
public sealed record RemoteCategoryLimits(
    int MaxCategories,
    int MaxEntries,
    int NameLength,
    CategoryOverflow Overflow);
