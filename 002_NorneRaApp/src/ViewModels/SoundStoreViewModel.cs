using System.Collections.ObjectModel;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Models;
using NorneRa.App.Services;

namespace NorneRa.App.ViewModels;

public partial class SoundStoreViewModel : ViewModelBase
{
    private readonly ISoundStoreApiService _apiService;
    private readonly ISoundStoreCredentialStore _credentialStore;
    private readonly SoundsViewModel _soundsViewModel;
    private string? _apiKey;

    [ObservableProperty] private bool _isAuthenticated;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = string.Empty;

    [ObservableProperty] private bool _rememberMe;

    /// <summary>
    /// True when a saved sign-in could not be verified for a reason other than the credential being rejected;
    /// the stored credential is kept and a retry option is offered instead of the sign-in form.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetrySavedSessionCommand))]
    private bool _hasPreservedSavedSession;

    /// <summary>
    /// True while a saved sign-in is being restored; drives the "Try Again" button's "Retrying…" label and
    /// disables the retry command while a restore is in flight.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetrySavedSessionCommand))]
    [NotifyPropertyChangedFor(nameof(RetryButtonText))]
    private bool _isRestoringSession;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    [NotifyPropertyChangedFor(nameof(SignInButtonText))]
    private bool _isSigningIn;

    [ObservableProperty] private string? _loginError;

    [ObservableProperty] private bool _hasLoginError;

    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty] private bool _isLoadingSoundPacks;

    /// <summary>True when no sound packs are listed after loading.</summary>
    [ObservableProperty] private bool _hasNoSoundPacks;

    /// <summary>The sound pack currently highlighted in the list; its files enumerate in <see cref="SelectedPackFiles"/>.</summary>
    [ObservableProperty] private SoundPack? _selectedSoundPack;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadSelectedPackCommand))]
    [NotifyPropertyChangedFor(nameof(DownloadButtonText))]
    private bool _isDownloading;

    [ObservableProperty] private int _downloadProgressPercent;

    /// <summary>False until the download reports progress, in which case the progress bar shows as indeterminate.</summary>
    [ObservableProperty] private bool _hasKnownDownloadProgress;

    [ObservableProperty] private string? _downloadError;

    [ObservableProperty] private bool _hasDownloadError;

    /// <summary>Available sound packs, loaded once the user is authenticated.</summary>
    public ObservableCollection<SoundPack> SoundPacks { get; } = new();

    /// <summary>The file names of the selected sound pack.</summary>
    public ObservableCollection<string> SelectedPackFiles { get; } = new();

    public SoundStoreViewModel(
        ISoundStoreApiService apiService,
        ISoundStoreCredentialStore credentialStore,
        SoundsViewModel soundsViewModel)
    {
        _apiService = apiService;
        _credentialStore = credentialStore;
        _soundsViewModel = soundsViewModel;

        // Restore a previously saved sign-in, re-validating the stored API key with the server.
        string? savedApiKey = _credentialStore.LoadApiKey();
        if (savedApiKey is not null)
        {
            // Fire-and-forget from the constructor: the view model is usable at once while the
            // saved key is checked in the background.
            _ = RestoreSessionAsync(savedApiKey);
        }
    }

    /// <summary>The download button's label; reads "Downloading…" while a download is in flight.</summary>
    public string DownloadButtonText => IsDownloading ? "Downloading…" : "Download";

    /// <summary>The retry button's label; reads "Retrying…" while a saved sign-in is being restored.</summary>
    public string RetryButtonText => IsRestoringSession ? "Retrying…" : "Try Again";

    private async Task RestoreSessionAsync(string savedApiKey)
    {
        IsRestoringSession = true;
        HasLoginError = false;
        LoginError = null;
        StatusMessage = "Restoring your saved sign-in...";
        try
        {
            var result = await _apiService.GetPurchasedSoundPacksAsync(savedApiKey);
            if (result.Success)
            {
                _apiKey = savedApiKey;
                IsAuthenticated = true;
                RememberMe = true;
                HasPreservedSavedSession = false;
                ApplyPacks(result);
                return;
            }

            StatusMessage = null;
            // Only a rejected credential clears the store; a network or server failure keeps the
            // key so a later retry can still succeed.
            if (result.CredentialRejected)
            {
                // The stored API key was rejected, so it is discarded and the user signs in again.
                _credentialStore.Clear();
                HasPreservedSavedSession = false;
                LoginError = "Your saved sign-in has expired. Please sign in again.";
            }
            else
            {
                // Couldn't verify for another reason — keep the credential and offer a retry.
                HasPreservedSavedSession = true;
                // The retry command's CanExecute depends on this flag and on IsRestoringSession,
                // so both must change through their properties to refresh the button.
                LoginError = result.ErrorMessage ?? "Couldn't verify your saved sign-in right now.";
            }
            HasLoginError = true;
        }
        finally
        {
            IsRestoringSession = false;
        }
    }

    /// <summary>The "Sign In" button's label; reads "Signing In…" while credentials are being validated.</summary>
    public string SignInButtonText => IsSigningIn ? "Signing In…" : "Sign In";

    private bool CanSignIn() =>
        !IsSigningIn && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password);

    [RelayCommand]
    private void ToggleRememberMe() => RememberMe = !RememberMe;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        LoginError = null;
        HasLoginError = false;
        IsSigningIn = true;
        StatusMessage = "Signing in...";
        try
        {
            var loginResult = await _apiService.LoginAsync(Username, Password);
            // A successful response without an API key is treated as a failure, since nothing
            // later could authenticate without it.
            if (!loginResult.Success || loginResult.ApiKey is null)
            {
                LoginError = loginResult.ErrorMessage ?? "Sign-in failed.";
                HasLoginError = true;
                StatusMessage = null;
                return;
            }

            _apiKey = loginResult.ApiKey;
            IsAuthenticated = true;
            // The password is no longer needed once the API key is known.
            Password = string.Empty;

            // The key is saved only after the server accepted the credentials, so a failed sign-in
            // never overwrites a stored key.
            if (RememberMe)
            {
                _credentialStore.SaveApiKey(loginResult.ApiKey);
            }

            StatusMessage = "Loading your purchased sound packs...";
            IsLoadingSoundPacks = true;
            // The inner finally clears the loading flag even if the pack request throws, while the
            // outer one still clears the signing-in flag.
            try
            {
                var packsResult = await _apiService.GetPurchasedSoundPacksAsync(loginResult.ApiKey);
                ApplyPacks(packsResult);
            }
            finally
            {
                IsLoadingSoundPacks = false;
            }
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetrySavedSession))]
    private async Task RetrySavedSessionAsync()
    {
        // The key is read again rather than cached, so a Forget or sign-out in between means
        // nothing is retried.
        string? savedApiKey = _credentialStore.LoadApiKey();
        if (savedApiKey is not null)
        {
            await RestoreSessionAsync(savedApiKey);
        }
    }

    private bool CanRetrySavedSession() => HasPreservedSavedSession && !IsRestoringSession;

    /// <summary>
    /// Discards the stored credential so the user can sign in again instead of retrying the saved sign-in.
    /// </summary>
    [RelayCommand]
    private void ForgetSavedSession()
    {
        _credentialStore.Clear();
        HasPreservedSavedSession = false;
        LoginError = null;
        HasLoginError = false;
        StatusMessage = null;
    }

    private void ApplyPacks(SoundStoreCollectionResult result)
    {
        // The list is cleared even on failure, so stale packs from an earlier account or attempt
        // never remain visible.
        SoundPacks.Clear();
        if (result.Success)
        {
            foreach (SoundPack pack in result.Packs)
            {
                SoundPacks.Add(pack);
            }

            // For 1 pack this reads "1 sound pack available."; any other count, including 0, takes
            // the plural.
            StatusMessage = $"{SoundPacks.Count} sound pack{(SoundPacks.Count == 1 ? "" : "s")} available.";
        }
        else
        {
            StatusMessage = result.ErrorMessage ?? "Couldn't load your sound pack purchases.";
        }

        // Set after both branches so an empty result and a failed load both show the empty state.
        HasNoSoundPacks = SoundPacks.Count == 0;
    }

    [RelayCommand]
    private void SignOut()
    {
        _apiKey = null;
        IsAuthenticated = false;
        Username = string.Empty;
        Password = string.Empty;
        RememberMe = false;
        SoundPacks.Clear();
        SelectedPackFiles.Clear();
        SelectedSoundPack = null;
        HasNoSoundPacks = false;
        StatusMessage = null;
        LoginError = null;
        HasLoginError = false;
        // Clearing the store makes sign-out also forget a remembered sign-in, so the next start
        // shows the sign-in form.
        _credentialStore.Clear();
    }

    /// <summary>
    /// A download is possible only when none is running, a pack is selected and the user is signed in.
    /// </summary>
    private bool CanDownloadSelectedPack() => !IsDownloading && SelectedSoundPack is not null && _apiKey is not null;

    partial void OnSelectedSoundPackChanged(SoundPack? value)
    {
        SelectedPackFiles.Clear();
        if (value is not null)
        {
            foreach (string file in value.Files)
            {
                SelectedPackFiles.Add(file);
            }
        }

        // The download command's CanExecute reads SelectedSoundPack, which carries no generated
        // notification for it, so it is raised here.
        DownloadSelectedPackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Downloads the selected pack's zip from the Sound Store, extracts it into the configured source folder
    /// (overwriting existing files), and refreshes the source folder so the pack appears in the local Sounds list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownloadSelectedPack))]
    private async Task DownloadSelectedPackAsync()
    {
        // The selection and key are copied first so a sign-out or new selection during the awaits
        // cannot change which pack or key this download uses.
        SoundPack? pack = SelectedSoundPack;
        string? apiKey = _apiKey;
        if (pack is null || apiKey is null)
        {
            return;
        }

        DownloadError = null;
        HasDownloadError = false;
        IsDownloading = true;
        DownloadProgressPercent = 0;
        HasKnownDownloadProgress = false;
        StatusMessage = $"Downloading \"{pack.DlcId}\"...";

        // The zip is written inside the source folder itself, so it must be removed afterwards to
        // keep it from appearing as a sound.
        string sourceFolder = _soundsViewModel.EnsureSourceFolder();
        string zipPath = Path.Combine(sourceFolder, $"{pack.DlcId}.zip");
        // Progress<T> posts the callback to the context captured here, so the properties are set
        // on the UI thread; a fraction of 0.5 shows as 50, and the cast truncates, so 0.999 shows
        // as 99.
        var progress = new Progress<double>(fraction =>
        {
            HasKnownDownloadProgress = true;
            DownloadProgressPercent = (int)(fraction * 100);
        });

        try
        {
            // Created before the download so the service can write the zip path directly.
            Directory.CreateDirectory(sourceFolder);
            await _apiService.DownloadSoundPackAsync(apiKey, pack.DlcId, zipPath, progress);

            StatusMessage = $"Extracting \"{pack.DlcId}\"...";
            ZipFile.ExtractToDirectory(zipPath, sourceFolder, overwriteFiles: true);

            StatusMessage = $"\"{pack.DlcId}\" downloaded and added to your source folder.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            DownloadError = $"Couldn't download \"{pack.DlcId}\": {ex.Message}";
            HasDownloadError = true;
            StatusMessage = null;
        }
        finally
        {
            // The zip is deleted on success and on failure alike, so a half-written archive never
            // stays in the source folder; a failed delete is ignored because the extracted files
            // already matter more than the leftover zip.
            if (File.Exists(zipPath))
            {
                try { File.Delete(zipPath); } catch (IOException) { }
            }

            IsDownloading = false;
            // Refreshing runs even after a failed download, since extraction may have written some
            // files before throwing.
            _soundsViewModel.RefreshSourceFolder();
        }
    }
}
