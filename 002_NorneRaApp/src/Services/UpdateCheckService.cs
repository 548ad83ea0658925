using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using NorneRa.App.Models;
using NorneRa.App.Utils;

namespace NorneRa.App.Services;

/// The outcome of an update check.
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string? LatestVersion,
    string? Published,
    string? DownloadUrl);

/// Checks the vendor's release feed for a newer release of this tool, and opens the download page.
///
/// <para>
/// This never installs anything — it only reads the releases feed and, at most, opens a
/// browser tab at the download page.
/// </para>
///
/// <para>
/// The endpoint URL is hardcoded and points at the legacy product's feed.
/// </para>
public sealed class UpdateCheckService : IUpdateCheckService, IDisposable
{
    /// <summary>
    /// Changing this address changes which product's releases are compared against the running
    /// version.
    /// </summary>
    public const string EndpointUrl = "https://www.vendor.example/api/1.0/software/versions/programmer-legacy";

    private readonly string _endpoint;
    private readonly HttpClient _httpClient;

    public UpdateCheckService()
        : this(EndpointUrl, CreateClient())
    {
    }

    public static HttpClient CreateClient()
    {
        // An 8-second timeout surfaces as TaskCanceledException, which CheckAsync reports as
        // Failed instead of hanging.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Let the feed pick the right download for this platform, rather than guessing
        // it from the user agent.
        client.DefaultRequestHeaders.TryAddWithoutValidation(PlatformHeaderName, PlatformName);
        return client;
    }

    /// The header the release feed reads to serve the right download for this platform.
    public const string PlatformHeaderName = "X-Beltelix-Platform";

    /// The platform this build is running on, in the form the feed expects.
    public static string PlatformName =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// Takes the client as given and disposes it in Dispose, so a client passed in must not be
    /// shared with other users.
    /// </summary>
    public UpdateCheckService(string endpoint, HttpClient httpClient)
    {
        _endpoint = endpoint;
        _httpClient = httpClient;
    }

    public async Task<UpdateCheckResult> CheckAsync()
    {
        // An empty endpoint means "no feed configured" and is reported as such, with no request
        // made.
        if (_endpoint.Length == 0)
        {
            return new UpdateCheckResult(UpdateCheckStatus.NotConfigured, null, null, null);
        }

        try
        {
            string body = await _httpClient.GetStringAsync(_endpoint);
            using JsonDocument doc = JsonDocument.Parse(body);

            // The payload may be wrapped in a {"data": ...} envelope.
            JsonElement root = doc.RootElement;
            // Without an object "data" property the root itself is used, so both {"current": ...}
            // and {"data": {"current": ...}} are accepted.
            JsonElement data = root.ValueKind == JsonValueKind.Object &&
                               root.TryGetProperty("data", out JsonElement d) &&
                               d.ValueKind == JsonValueKind.Object
                ? d
                : root;

            if (data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("current", out JsonElement currentElement))
            {
                throw new JsonException("Response had no \"current\" version.");
            }

            // ToString on the element accepts a JSON number as well as a string, e.g. 2.1 or
            // "2.1".
            string current = currentElement.ToString().Trim();

            // A version we can't parse is a reporting failure, not an "up to date"
            // answer — showing "you're up to date" when we actually don't know would
            // be worse than showing nothing.
            if (!Version.TryParse(current, out Version? latest) ||
                !Version.TryParse(DiagnosticsReport.AppVersion(), out Version? running))
            {
                throw new FormatException($"Unrecognized version \"{current}\".");
            }

            // Version compares component-wise, so "1.10" is newer than "1.9", and an equal version
            // counts as up to date.
            if (latest <= running)
            {
                return new UpdateCheckResult(UpdateCheckStatus.UpToDate, current, null, null);
            }

            // A missing, non-string or non-https url still reports UpdateAvailable, with a null
            // DownloadUrl.
            string? url = ReadString(data, "url");
            return new UpdateCheckResult(
                UpdateCheckStatus.UpdateAvailable,
                current,
                FormatPublished(ReadString(data, "published")),

                // Refuse anything but https, and anything that doesn't parse.
                url is not null && IsSafeUrl(url) ? url : null);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or
            JsonException or FormatException or InvalidOperationException)
        {
            // Only the listed exception types become Failed; any other exception reaches the
            // caller.
            ErrorLog.Write("Update check", ex);
            return new UpdateCheckResult(UpdateCheckStatus.Failed, null, null, null);
        }
    }

    public bool TryOpenDownloadPage(string url)
    {
        // Checked again here because the url may come from somewhere other than CheckAsync; only
        // absolute https addresses are launched.
        if (!IsSafeUrl(url)) return false;

        try
        {
            // UseShellExecute is what makes this a *URL* launch — it hands the address to
            // the OS's registered handler, the same way clicking a link would.
            using Process? process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No registered browser, or the launch was refused.
            ErrorLog.Write("Open download page", ex);
            return false;
        }
    }

    private static string? ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;

    private static bool IsSafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;

    private static string? FormatPublished(string? published)
    {
        if (string.IsNullOrWhiteSpace(published)) return null;
        // A date that does not parse is shown as the feed sent it rather than dropped; e.g.
        // "2024-03-05" becomes "March 5, 2024".
        return DateTime.TryParse(published, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
            ? parsed.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture)
            : published;
    }

    public void Dispose() => _httpClient.Dispose();
}
