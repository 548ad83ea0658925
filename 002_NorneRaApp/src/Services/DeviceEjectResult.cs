namespace NorneRa.App.Services;

/// <summary>
/// The outcome of a device-eject attempt.
/// </summary>
public sealed record DeviceEjectResult(bool Success, string? ErrorMessage);
