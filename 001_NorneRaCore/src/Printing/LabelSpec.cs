namespace NorneRa.Core.Printing;

/// <summary>
/// Marks a device whose remote carries printed labels (<see cref="Tx5lrLabels"/> lays them out).
/// </summary>
public sealed record LabelSpec;
