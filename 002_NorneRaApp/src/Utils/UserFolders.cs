namespace NorneRa.App.Utils;

/// <summary>
/// The folders the app uses in the user's account: where sounds and backups go by default,
/// and the app's own data folder (settings, saved sign-in, log).
/// </summary>
public static class UserFolders
{
    private static string Documents =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } documents
            ? documents
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The source folder the Sounds page opens until the user picks another.</summary>
    public static string DefaultSourceFolder => Path.Combine(Documents, "BELTELIX", "Sounds");

    /// <summary>The backup destination until the user picks another.</summary>
    public static string DefaultBackupFolder => Path.Combine(Documents, "BELTELIX", "Backups");

    /// <summary>The app's own data folder in the user's application-data folder.</summary>
    public static string AppData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "NorneRa");
}
