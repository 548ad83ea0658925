namespace NorneRa.App.Utils;

/// <summary>
/// The app's error log: one plain-text file in the app's data folder that diagnostics read back.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    /// <summary>Where the log is written.</summary>
    public static string FilePath => Path.Combine(UserFolders.AppData, "logs", "errors.log");

    /// <summary>Appends a time-stamped entry; a log that can't be written is skipped.</summary>
    public static void Write(string context, Exception exception)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {exception}\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
