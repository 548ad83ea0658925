/*
 * Contract for the sound store: log in with a username and password, then use calls that take an
 * apiKey to list purchased packs or download one pack to a zip path, with optional progress
 * reporting.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NorneRa.App.Services;

public interface ISoundStoreApiService
{
    Task<SoundStoreLoginResult> LoginAsync(string username, string password);
    Task<SoundStoreCollectionResult> GetPurchasedSoundPacksAsync(string apiKey);
    Task DownloadSoundPackAsync(string apiKey, string dlcId, string destinationZipPath, IProgress<double>? progress = null);
}
