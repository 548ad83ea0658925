using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using NorneRa.App.Utils;
using NorneRa.Core.AutoSort;

namespace NorneRa.App.Services;

/// <summary>
/// Loads the vendor's sound catalogue over HTTP and keeps the last one fetched in app data, which
/// is served unless a refresh is forced, and whenever the catalogue can't be fetched.
/// </summary>
public sealed class SoundLibraryService : ISoundLibraryService, IDisposable
{
    /// <summary>The vendor's sound catalogue, on the host of the update feed: a JSON array of fileName,
    /// category, subCategory, displayName.</summary>
    public static string EndpointUrl => new Uri(new Uri(UpdateCheckService.EndpointUrl), "/api/1.0/sounds/catalogue").ToString();

    private const string OnlineDescription = "the online sound library";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _endpoint;
    private readonly string _cachePath;
    private readonly HttpClient _httpClient;

    /// <summary>The saved copy of the catalogue in the user's app-data folder.</summary>
    public static string DefaultCachePath => Path.Combine(UserFolders.AppData, "sound-library.json");

    /// <summary>Takes the client as given and disposes it in Dispose.</summary>
    public SoundLibraryService(string endpoint, string cachePath, HttpClient httpClient)
    {
        _endpoint = endpoint;
        _cachePath = cachePath;
        _httpClient = httpClient;
    }

    /// <inheritdoc />
    public async Task<SoundLibraryLoadResult> LoadAsync(bool forceRefresh = false)
    {
        if (!forceRefresh && ReadCache() is { } cached) return cached;
        try
        {
            string body = await _httpClient.GetStringAsync(_endpoint);
            List<SoundLibraryEntry> entries = JsonSerializer.Deserialize<List<SoundLibraryEntry>>(body, JsonOptions)
                ?? throw new JsonException("The sound library was empty.");
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            await File.WriteAllTextAsync(_cachePath, body);
            return new SoundLibraryLoadResult(entries, null, OnlineDescription);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Sound library", ex);
            return ReadCache() ?? new SoundLibraryLoadResult(null,
                "The sound library couldn't be downloaded, and there is no saved copy. Check your connection and try again.",
                OnlineDescription);
        }
    }

    private SoundLibraryLoadResult? ReadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return null;
            List<SoundLibraryEntry>? entries = JsonSerializer.Deserialize<List<SoundLibraryEntry>>(File.ReadAllText(_cachePath), JsonOptions);
            string date = File.GetLastWriteTime(_cachePath).ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
            return entries is null ? null : new SoundLibraryLoadResult(entries, null, $"the saved copy of the sound library from {date}");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Sound library cache", ex);
            return null;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _httpClient.Dispose();
}
