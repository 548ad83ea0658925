namespace NorneRa.Core.Backup;

/// <summary>
/// Outcome of a completed (or partially completed) backup.
/// </summary>
/// <param name="TargetRoot">Where the backup was written.</param>
/// <param name="FilesBackedUp">How many files were backed up.</param>
/// <param name="Failures">
/// Human-readable descriptions of anything that didn't read back or verify.
/// Empty on a fully clean backup.
/// </param>
/// <param name="WasCancelled">Whether the operation was cancelled.</param>
public sealed record BackupResult(
    string TargetRoot,
    int FilesBackedUp,
    IReadOnlyList<string> Failures,
    bool WasCancelled = false);
