// Stand-in for the vendor's web services, which cannot be reached here: the release feed that the
// update check reads, the sound catalogue that auto-sort matches against, and the sound store
// (sign-in, purchased packs, pack downloads). It serves them from the files in its data folder,
// bound to 127.0.0.1; the app is pointed at it with NORNERA_VENDOR_URL.
//
//   dotnet run --project stubs/VendorServer -- --urls http://127.0.0.1:5080 [--data <folder>]

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorneRa.Stubs;

/// <summary>
/// The running stand-in server. Purchases live only in memory: the store answers unpaid until
/// a test's own <see cref="AddPurchase"/> call adds one.
/// </summary>
public sealed class VendorServer : IAsyncDisposable
{
    private const string ApiKeyHeader = "X-Api-Key";

    private readonly WebApplication _app;
    private readonly string _dataFolder;
    private readonly List<Purchase> _purchases = [];

    private VendorServer(WebApplication app, string dataFolder)
    {
        _app = app;
        _dataFolder = dataFolder;
    }

    /// <summary>The data folder shipped beside the server: release feed, catalogue, accounts, packs.</summary>
    public static string DefaultDataFolder => Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>The address the server listens on, with the real port when it was started on port 0.</summary>
    public string Url { get; private set; } = "";

    /// <summary>Starts the server on <paramref name="url"/> (e.g. http://127.0.0.1:0) over the files in <paramref name="dataFolder"/>.</summary>
    public static async Task<VendorServer> StartAsync(string url, string dataFolder)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dataFolder });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        VendorServer server = new(builder.Build(), dataFolder);
        server.MapEndpoints();
        await server._app.StartAsync();
        server.Url = server._app.Urls.First();
        return server;
    }

    /// <summary>Runs the server until it is stopped (Ctrl+C or a signal).</summary>
    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback) =>
            args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

        await using VendorServer server = await StartAsync(Arg("--urls", "http://127.0.0.1:5080"), Arg("--data", DefaultDataFolder));
        Console.WriteLine($"Vendor stand-in listening on {server.Url}");
        await server._app.WaitForShutdownAsync();
    }

    /// <summary>Records that <paramref name="username"/> bought the pack <paramref name="dlcId"/>; false for an unknown account or pack.</summary>
    public bool AddPurchase(string username, string dlcId)
    {
        if (!ReadAccounts().ContainsKey(username) || !Directory.Exists(PackFolder(dlcId))) return false;
        lock (_purchases)
        {
            _purchases.Add(new Purchase(username, dlcId, DateTime.UtcNow.ToString("yyyy-MM-dd"), $"INV-{_purchases.Count + 1:D5}"));
        }
        return true;
    }

    private void MapEndpoints()
    {
        _app.MapGet("/api/1.0/software/versions/{product}", (string product) =>
        {
            string path = Path.Combine(_dataFolder, "versions", Path.GetFileName(product) + ".json");
            if (!File.Exists(path)) return Results.NotFound();
            return Results.Json(new { data = JsonDocument.Parse(File.ReadAllText(path)).RootElement });
        });

        _app.MapGet("/api/1.0/sounds/catalogue", () => Results.Json(ReadCatalogue()));

        _app.MapPost("/api/1.0/store/login", (Dictionary<string, string> body) =>
        {
            string username = body.GetValueOrDefault("username") ?? "";
            if (ReadAccounts().TryGetValue(username, out string? password) && password == body.GetValueOrDefault("password"))
                return Results.Json(new { apiKey = ApiKey(username, password) });
            return Results.Json(new { error = "The email address or password is incorrect." }, statusCode: 401);
        });

        _app.MapGet("/api/1.0/store/purchases", (HttpRequest http) =>
        {
            if (UserOf(http) is not { } user) return Unauthorized();
            return Results.Json(PurchasesOf(user).Select(p => new
            {
                dlcId = p.DlcId,
                purchaseDate = p.PurchaseDate,
                invoiceNumber = p.InvoiceNumber,
                downloadCount = p.DownloadCount,
                files = Directory.GetFiles(PackFolder(p.DlcId)).Select(Path.GetFileName).Order(),
            }));
        });

        _app.MapGet("/api/1.0/store/purchases/{dlcId}/download", (HttpRequest http, string dlcId) =>
        {
            if (UserOf(http) is not { } user) return Unauthorized();
            if (PurchasesOf(user).FirstOrDefault(p => p.DlcId == dlcId) is not { } purchase)
                return Results.Json(new { error = "This pack has not been purchased." }, statusCode: 404);

            using MemoryStream zip = new();
            using (ZipArchive archive = new(zip, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (string file in Directory.GetFiles(PackFolder(dlcId)))
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
            Interlocked.Increment(ref purchase.DownloadCount);
            return Results.File(zip.ToArray(), "application/zip", dlcId + ".zip");
        });
    }

    private static IResult Unauthorized() =>
        Results.Json(new { error = "The API key is not valid. Please sign in again." }, statusCode: 401);

    /// <summary>The catalogue CSV (FileName,Category,SubCategory,DisplayName, with a header line) as JSON entries.</summary>
    private IEnumerable<object> ReadCatalogue() =>
        File.ReadLines(Path.Combine(_dataFolder, "catalogue.csv")).Skip(1)
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Split(','))
            .Select(f => new { fileName = f[0], category = f[1], subCategory = f[2], displayName = f[3] });

    private Dictionary<string, string> ReadAccounts() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(_dataFolder, "accounts.json")))!;

    /// <summary>A key derived from the account, so a key stays valid across restarts until the password changes.</summary>
    private static string ApiKey(string username, string password) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(username + "\n" + password)));

    private string? UserOf(HttpRequest http)
    {
        string key = http.Headers[ApiKeyHeader].ToString();
        return ReadAccounts().FirstOrDefault(a => ApiKey(a.Key, a.Value) == key).Key;
    }

    private List<Purchase> PurchasesOf(string user)
    {
        lock (_purchases) return _purchases.Where(p => p.Username == user).ToList();
    }

    private string PackFolder(string dlcId) => Path.Combine(_dataFolder, "packs", Path.GetFileName(dlcId));

    /// <summary>Stops the server.</summary>
    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
