using NorneRa.App.Services;
using NorneRa.App.ViewModels;

namespace NorneRa.Tests.App;

/// <summary>Settings kept in their JSON file across a restart.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("nornera-settings-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_ui_scale_survives_a_restart()
    {
        new SettingsViewModel(new SettingsService(_folder)).SetUiScaleLargeCommand.Execute(null);

        // A fresh service on the same folder has to read back what the first one wrote.
        var restarted = new SettingsViewModel(new SettingsService(_folder));
        Assert.True(restarted.IsUiScaleLarge);
    }
}
