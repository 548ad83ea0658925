namespace NorneRa.App.Models;

/// <summary>
/// Preferences that should survive between launches — backup destination,
/// UI scale.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Null when no destination has been chosen yet.
    /// </summary>
    public string? BackupDestinationPath { get; set; }

    /// Whether a backup run should also create its own model- and date-stamped folder
    /// inside the chosen destination. Off by default.
    public bool BackupIncludeModelAndTimestamp { get; set; }

    /// 1 = native size.
    public double UiScale { get; set; } = 1.0;
}
