using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using NorneRa.Stubs;

namespace NorneRa.Tests.Store;

/// <summary>The Store page through SoundStoreViewModel, its real client against the vendor stand-in started in-process.</summary>
public sealed class SoundStoreTests : IAsyncLifetime
{
    private const string User = "demo@example.com", Password = "demo1234";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder, and
    /// DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("store-").FullName;
    private readonly DeviceDetectionService _detection;
    private VendorServer _server = null!;

    /// <summary>
    /// Detection watches drives/X24, which only the download test creates, so in the other tests no
    /// device is present.
    /// </summary>
    public SoundStoreTests() => _detection = new DeviceDetectionService(Path.Combine(_dir, "drives", "X24"));

    /// <summary>
    /// Port 0 lets the system pick a free port, and _server.Url reports the address actually bound.
    /// </summary>
    public async Task InitializeAsync() =>
        _server = await VendorServer.StartAsync("http://127.0.0.1:0", VendorServer.DefaultDataFolder);

    public async Task DisposeAsync()
    {
        // Detection is disposed first, so it has stopped watching the drive folder before that
        // folder is deleted.
        _detection.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private string SourceFolder => Path.Combine(_dir, "sounds");

    /// <summary>
    /// This is a new store over the same folder on every access, so checks read whatever a page
    /// last saved to disk.
    /// </summary>
    private SoundStoreCredentialStore Credentials => new(Path.Combine(_dir, "app-data"));

    /// <summary>The page as the app builds it; a new one is a restart, reading what the last one saved.</summary>
    private SoundStoreViewModel Page(string? storeUrl = null, SoundsViewModel? sounds = null) => new(
        new SoundStoreApiService(storeUrl ?? _server.Url, new HttpClient()),
        Credentials,
        sounds ?? new SoundsViewModel(new DeviceSession(_detection, new DialogService()), _detection, new DialogService(), SourceFolder));

    private static async Task Until(Func<bool> done)
    {
        // Checks every 20 ms up to 500 times, roughly 10 seconds; the final assert fails the test
        // if the condition never held.
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    private static async Task SignIn(SoundStoreViewModel page, bool remember = false)
    {
        page.Username = User;
        page.Password = Password;
        page.RememberMe = remember;
        await page.SignInCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task SignIn_NeedsBothFields_RefusesAWrongPassword_ThenListsNoPacksWhileUnpaid()
    {
        var page = Page();
        page.Username = User;
        // With the password still empty the command cannot run.
        Assert.False(page.SignInCommand.CanExecute(null));

        page.Password = "wrong";
        await page.SignInCommand.ExecuteAsync(null);
        Assert.False(page.IsAuthenticated);
        Assert.True(page.HasLoginError);
        Assert.Equal("The email address or password is incorrect.", page.LoginError);

        await SignIn(page);
        Assert.True(page.IsAuthenticated);
        Assert.False(page.HasLoginError);
        Assert.Empty(page.SoundPacks);
        Assert.True(page.HasNoSoundPacks);
        // Signing in without RememberMe leaves no key on disk.
        Assert.Null(Credentials.LoadApiKey());
    }

    [Fact]
    public async Task RememberedKey_SignsInAfterARestart_UntilSignOut()
    {
        await SignIn(Page(), remember: true);
        Assert.NotNull(Credentials.LoadApiKey());

        var restarted = Page();
        // A new page restores the saved key in the background, so the test waits until that check
        // ends.
        await Until(() => !restarted.IsRestoringSession);
        Assert.True(restarted.IsAuthenticated);
        Assert.True(restarted.HasNoSoundPacks);

        restarted.SignOutCommand.Execute(null);
        Assert.False(restarted.IsAuthenticated);
        Assert.Null(Credentials.LoadApiKey());
        // The key was removed at sign-out, so a further restart comes up signed out.
        Assert.False(Page().IsAuthenticated);
    }

    [Fact]
    public async Task SavedKey_RefusedIsDropped_UnverifiedOffersRetryAndForget()
    {
        Credentials.SaveApiKey("not-a-key");
        var refused = Page();
        await Until(() => !refused.IsRestoringSession);
        Assert.False(refused.IsAuthenticated);
        Assert.False(refused.HasPreservedSavedSession);
        Assert.Equal("Your saved sign-in has expired. Please sign in again.", refused.LoginError);
        Assert.Null(Credentials.LoadApiKey());

        // The store cannot be reached: the key stays, and retry and forget are offered.
        await SignIn(Page(), remember: true);
        // A second server is started and then disposed, leaving an address where nothing listens.
        string offline;
        await using (var gone = await VendorServer.StartAsync("http://127.0.0.1:0", VendorServer.DefaultDataFolder))
            offline = gone.Url;
        var unverified = Page(offline);
        await Until(() => !unverified.IsRestoringSession);
        Assert.False(unverified.IsAuthenticated);
        Assert.True(unverified.HasPreservedSavedSession && unverified.HasLoginError);

        // A server restarted on that exact address lets the retry reach a store and sign in.
        await using (await VendorServer.StartAsync(offline, VendorServer.DefaultDataFolder))
            await unverified.RetrySavedSessionCommand.ExecuteAsync(null);
        Assert.True(unverified.IsAuthenticated);

        var forgetting = Page(offline);
        await Until(() => !forgetting.IsRestoringSession);
        // Forget clears both the saved key and the error shown while it could not be verified.
        Assert.True(forgetting.RetrySavedSessionCommand.CanExecute(null));
        forgetting.ForgetSavedSessionCommand.Execute(null);
        Assert.False(forgetting.HasPreservedSavedSession || forgetting.HasLoginError);
        Assert.Null(Credentials.LoadApiKey());
    }

    [Fact]
    public async Task Download_OfATestPurchase_IsExtractedIntoTheSourceFolderTheSoundsPageShows()
    {
        // Creating the watched folder is what lets detection report a device.
        Directory.CreateDirectory(Path.Combine(_dir, "drives", "X24"));
        var sounds = new SoundsViewModel(new DeviceSession(_detection, new DialogService()), _detection, new DialogService(), SourceFolder);
        _detection.Start();
        await Until(() => _detection.CurrentDevice is not null);
        // Gives the account a purchase, so the pack list is no longer empty.
        Assert.True(_server.AddPurchase(User, "predator-pack-1"));

        var page = Page(sounds: sounds);
        await SignIn(page);
        var pack = Assert.Single(page.SoundPacks);
        page.SelectedSoundPack = pack;
        Assert.Equal(["Coyote Lone Howl.wav", "Red Fox Scream.wav"], page.SelectedPackFiles);

        await page.DownloadSelectedPackCommand.ExecuteAsync(null);
        Assert.False(page.HasDownloadError);
        // Progress can finish after the command returns, so the test polls for 100 percent.
        await Until(() => page.DownloadProgressPercent == 100 && page.HasKnownDownloadProgress);
        Assert.Equal(["Coyote Lone Howl.wav", "Red Fox Scream.wav"],
            Directory.GetFiles(SourceFolder).Select(Path.GetFileName).Order());
        Assert.Equal(["Coyote Lone Howl.wav", "Red Fox Scream.wav"], sounds.SourceFiles.Select(f => f.FileName).Order());
    }
}
