using System.Text.Json;
using NorneRa.App.Models;
using NorneRa.App.Utils;

namespace NorneRa.App.Services;

/// <summary>
/// Keeps <see cref="AppSettings"/> as a JSON file in the app's data folder; a missing or
/// unreadable file gives the defaults.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _filePath;

    /// <param name="folder">The folder holding settings.json; the app's data folder when null.</param>
    public SettingsService(string? folder = null)
    {
        _filePath = Path.Combine(folder ?? UserFolders.AppData, "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(Current, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Save settings", ex);
        }
    }

    private AppSettings Load()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLog.Write("Read settings", ex);
            return new AppSettings();
        }
    }
}
