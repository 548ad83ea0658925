namespace NorneRa.Core.Backup;

/// <summary>
/// One progress update from a backup/restore operation, surfaced to the UI
/// so a long operation doesn't look frozen.
/// </summary>
/// <param name="PercentComplete">0-100 across the whole operation.</param>
/// <param name="StatusText">Human-readable current step, for a status bar.</param>
public sealed record BackupProgress(int PercentComplete, string StatusText);
