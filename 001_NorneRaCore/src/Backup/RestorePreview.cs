namespace NorneRa.Core.Backup;

/// <summary>
/// Lightweight, read-only summary of a backup folder, for a restore-confirm
/// prompt before the user commits to overwriting device contents.
/// </summary>
/// <param name="IsValidBackup">Whether the folder passed structural validation at all.</param>
/// <param name="SoundFileCount">How many sound files are present.</param>
/// <param name="CategoryCount">How many category entries the backup holds.</param>
/// <param name="FoxCastFileCount">How many FOXCAST sequence (.seq) files the backup holds.</param>
/// <param name="HasCategoriesFile">Whether a category file was captured too.</param>
/// <param name="Problem">Why validation failed, if it did.</param>
public sealed record RestorePreview(
    bool IsValidBackup,
    int SoundFileCount,
    int CategoryCount,
    int FoxCastFileCount,
    bool HasCategoriesFile,
    string? Problem = null);
