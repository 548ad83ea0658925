namespace NorneRa.Tests.Categories;

/// <summary>Tests that change PATH run alone.</summary>
[CollectionDefinition(nameof(PathChanges), DisableParallelization = true)]
public sealed class PathChanges;
