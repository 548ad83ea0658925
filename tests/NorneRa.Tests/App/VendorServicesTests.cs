using NorneRa.App.Services;
using NorneRa.Stubs;

namespace NorneRa.Tests.App;

/// <summary>The update check against the vendor stand-in, started in-process.</summary>
public sealed class VendorServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vendor-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The client's own address with the stand-in's base, as the start sets it from NORNERA_VENDOR_URL.</summary>
    private static string At(VendorServer server, string endpoint) => server.Url + new Uri(endpoint).PathAndQuery;

    [Fact]
    public async Task UpdateCheck_ReportsNewerVersion_UpToDate_AndFailureWhenServerIsDown()
    {
        string versions = Directory.CreateDirectory(Path.Combine(_dir, "versions")).FullName;
        void Release(string version) => File.WriteAllText(Path.Combine(versions, "programmer-legacy.json"),
            $$"""{ "current": "{{version}}", "published": "2026-03-05", "url": "https://downloads.example/latest" }""");
        string endpoint;
        // Port 0 lets the system pick a free port; server.Url holds the real address.
        await using (VendorServer server = await VendorServer.StartAsync("http://127.0.0.1:0", _dir))
        {
            endpoint = At(server, UpdateCheckService.EndpointUrl);
            using var check = new UpdateCheckService(endpoint, UpdateCheckService.CreateClient());

            Release("999.0.0");
            Assert.Equal(new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, "999.0.0", "March 5, 2026",
                "https://downloads.example/latest"), await check.CheckAsync());

            // Publishing the app's own version must read as up to date.
            Release(DiagnosticsReport.AppVersion());
            Assert.Equal(UpdateCheckStatus.UpToDate, (await check.CheckAsync()).Status);
        }

        // The same address after the server is disposed, so the check has to fail.
        using var offline = new UpdateCheckService(endpoint, UpdateCheckService.CreateClient());
        Assert.Equal(UpdateCheckStatus.Failed, (await offline.CheckAsync()).Status);
    }
}
