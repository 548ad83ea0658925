/*
 * Builds each store address from the base URL plus "/api/1.0/store/". LoginAsync posts the
 * credentials and returns the api key that the other two calls send in the X-Api-Key header.
 * Listing failures, like sign-in failures, become result messages through ErrorTextAsync, which
 * prefers the store's own error text. The download streams the zip straight to disk.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using NorneRa.App.Models;

namespace NorneRa.App.Services;

/// <summary>
/// The sound store over HTTP: sign in for an api key, list the purchased packs, download a pack's
/// zip. Sign-in and listing report failures in their results; a download throws
/// <see cref="HttpRequestException"/> or <see cref="IOException"/>.
/// </summary>
public sealed class SoundStoreApiService(string baseUrl, HttpClient httpClient) : ISoundStoreApiService
{
    /// <summary>The vendor's address, the host of the update feed.</summary>
    public static string DefaultBaseUrl => new Uri(UpdateCheckService.EndpointUrl).GetLeftPart(UriPartial.Authority);

    private const string ApiKeyHeader = "X-Api-Key";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private string Url(string path) => baseUrl.TrimEnd('/') + "/api/1.0/store/" + path;

    public async Task<SoundStoreLoginResult> LoginAsync(string username, string password)
    {
        try
        {
            // Sent with its length rather than chunked, so any plain HTTP server reads it.
            using var body = new StringContent(JsonSerializer.Serialize(new { username, password }, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await httpClient.PostAsync(Url("login"), body);
            if (response.IsSuccessStatusCode)
            {
                var login = await response.Content.ReadFromJsonAsync<LoginReply>(JsonOptions);
                // Success depends on the key itself: a 2xx reply with no apiKey field, or a null
                // body, counts as a failed sign-in with its own message.
                return new SoundStoreLoginResult(login?.ApiKey is not null, login?.ApiKey,
                    login?.ApiKey is null ? "The store sent no sign-in key." : null);
            }
            return new SoundStoreLoginResult(false, null, await ErrorTextAsync(response));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new SoundStoreLoginResult(false, null, $"Couldn't reach the store: {ex.Message}");
        }
    }

    public async Task<SoundStoreCollectionResult> GetPurchasedSoundPacksAsync(string apiKey)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Url("purchases"));
            request.Headers.Add(ApiKeyHeader, apiKey);
            using var response = await httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                var packs = await response.Content.ReadFromJsonAsync<List<SoundPack>>(JsonOptions) ?? [];
                return new SoundStoreCollectionResult(true, packs, null, false);
            }
            // Only a 401 sets CredentialRejected; other refusals such as a 500, and the network
            // failures caught below, leave it false.
            return new SoundStoreCollectionResult(false, [], await ErrorTextAsync(response),
                response.StatusCode == HttpStatusCode.Unauthorized);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new SoundStoreCollectionResult(false, [], $"Couldn't reach the store: {ex.Message}", false);
        }
    }

    public async Task DownloadSoundPackAsync(string apiKey, string dlcId, string destinationZipPath, IProgress<double>? progress = null)
    {
        // Escaping keeps the id inside one path segment, so "a b" becomes "a%20b" and a slash in
        // it can't add a segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, Url($"purchases/{Uri.EscapeDataString(dlcId)}/download"));
        request.Headers.Add(ApiKeyHeader, apiKey);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed below
        // rather than buffered whole. EnsureSuccessStatusCode throws HttpRequestException for a
        // non-2xx status.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync();
        // File.Create overwrites any file already at the destination.
        await using var target = File.Create(destinationZipPath);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            // Progress is a fraction from 0 to 1. With a Content-Length of 200000, a first read of
            // 81920 bytes reports 0.4096. With no length, or a length of zero, nothing is
            // reported.
            if (total > 0) progress?.Report((double)done / total.Value);
        }
    }

    // The store answers a refusal with {"error": "..."}; anything else is described by its status.
    private static async Task<string> ErrorTextAsync(HttpResponseMessage response)
    {
        try
        {
            // Only a non-empty error string is used. An empty one, or a body that isn't JSON,
            // falls through to the status text, for example "The store answered 403 Forbidden."
            if (await response.Content.ReadFromJsonAsync<ErrorReply>(JsonOptions) is { Error: { Length: > 0 } error })
                return error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
        }
        return $"The store answered {(int)response.StatusCode} {response.ReasonPhrase}.";
    }

    /// <summary>
    /// The web serializer defaults match names case-insensitively, so a reply field "apiKey" fills
    /// ApiKey.
    /// </summary>
    private sealed record LoginReply(string? ApiKey);

    private sealed record ErrorReply(string? Error);
}
