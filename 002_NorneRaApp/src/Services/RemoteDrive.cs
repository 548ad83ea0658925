namespace NorneRa.App.Services;

/// <summary>
/// A plugged-in TX1000 remote's stick, found by its volume label.
/// </summary>
public sealed record RemoteDrive(string RootPath);
