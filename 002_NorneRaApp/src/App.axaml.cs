/*
 * At framework start-up the dependency container is built once, the remote's update offer is
 * hooked to device detection, and the desktop main window is created with its view model. Services
 * must be assigned first, because the event hook and the window's DataContext both resolve from
 * it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using NorneRa.App.Services;
using NorneRa.App.ViewModels;

namespace NorneRa.App;

public partial class App : Application
{
    /// <summary>The app's services and view models, built once at start-up.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// This loads the markup that belongs to this Application class.
    /// </summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = ConfigureServices();

        // The remote's update is offered whenever its stick appears.
        var tx1000 = Services.GetRequiredService<ITx1000UpdateService>();
        // The handler starts the offer and discards the returned task, so it returns without
        // waiting for the offer to finish.
        Services.GetRequiredService<IDeviceDetectionService>().Tx1000RemoteConnected +=
            (_, remote) => _ = tx1000.OfferAsync(remote);

        // A main window is created only under the classic desktop lifetime; other lifetimes get
        // none here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainWindowViewModel>(),
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Every service and view model, each registered once as a singleton.</summary>
    private static ServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IDeviceDetectionService, DeviceDetectionService>();
        services.AddSingleton<IDeviceEjectService, DeviceEjectService>();
        services.AddSingleton<IDeviceSession, DeviceSession>();
        services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
        services.AddSingleton<ILabelPrintService, LabelPrintService>();
        // These factory registrations build services that need an endpoint and an HTTP client.
        // Each endpoint goes through VendorUrl, which keeps the path and query but takes the
        // scheme, host and port from the environment variable when it is set.
        services.AddSingleton<IUpdateCheckService>(_ =>
            new UpdateCheckService(VendorUrl(UpdateCheckService.EndpointUrl), UpdateCheckService.CreateClient()));
        // The sound library service and the sound store service each get their own new HttpClient,
        // while the update check uses its own CreateClient.
        services.AddSingleton<ISoundLibraryService>(_ =>
            new SoundLibraryService(VendorUrl(SoundLibraryService.EndpointUrl), SoundLibraryService.DefaultCachePath, new HttpClient()));
        services.AddSingleton<ISoundStoreCredentialStore, SoundStoreCredentialStore>();
        services.AddSingleton<ITx1000UpdateService, Tx1000UpdateService>();
        services.AddSingleton<ISoundStoreApiService>(_ =>
            new SoundStoreApiService(VendorUrl(SoundStoreApiService.DefaultBaseUrl), new HttpClient()));

        // The view models are singletons too, so every resolve returns the same instance and keeps
        // its state.
        services.AddSingleton<SoundsViewModel>();
        services.AddSingleton<FoxCastViewModel>();
        services.AddSingleton<BackupViewModel>();
        services.AddSingleton<SoundStoreViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The vendor address <paramref name="url"/> with its scheme, host and port replaced by
    /// NORNERA_VENDOR_URL when that is set (e.g. the local stand-in server in stubs/).
    /// </summary>
    private static string VendorUrl(string url) =>
        Environment.GetEnvironmentVariable("NORNERA_VENDOR_URL") is { Length: > 0 } vendor
            ? new Uri(new Uri(vendor), new Uri(url).PathAndQuery).ToString()
            : url;
}
