using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using NorneRa.Core.Tx1000;
using NorneRa.Tests.Sounds;

namespace NorneRa.Tests.Backup;

/// <summary>Backup, cancel, restore and the TX1000 update, from the Backup page on a stand-in NX4 (a TX1000 unit).</summary>
public sealed class BackupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("nornera-backup-").FullName;
    private readonly string _device;
    private readonly DeviceDetectionService _detection;
    private readonly TestDialogs _dialogs = new();
    private readonly Tx1000PendingStore _store;
    private readonly Tx1000UpdateService _tx1000;
    private readonly DeviceSession _session;

    public BackupTests()
    {
        _device = Directory.CreateDirectory(Path.Combine(_root, "NX4 0042")).FullName;
        Write("000 Coyote Howl.wav");
        Write("001 Red Fox.wav");
        Write("categories.txt", "Fox\r\n001\r\n");
        Write("S00 Morning.seq", "S 0\r\nQ\r\n");
        // Not a managed file: backup leaves it out, and restore leaves it on the device.
        Write("notes.txt", "not a managed file");
        _detection = new DeviceDetectionService(_device);
        _store = new Tx1000PendingStore(Path.Combine(_root, "appdata", "Tx1000"));
        _tx1000 = new Tx1000UpdateService(_dialogs, _store);
        _session = new DeviceSession(_detection, _dialogs, _tx1000);
    }

    public void Dispose()
    {
        _detection.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private void Write(string name, string text = "RIFF") => File.WriteAllText(Path.Combine(_device, name), text);

    private static string[] Files(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;

    /// <summary>The page with the device connected and scanned.</summary>
    private async Task<BackupViewModel> Page()
    {
        var page = new BackupViewModel(_session, _detection, _dialogs,
            new SettingsService(Path.Combine(_root, "appdata")), _tx1000);
        await StandInDrive.ConnectAsync(_detection, _session);
        return page;
    }

    [Fact]
    public async Task Backup_then_restore_brings_the_device_back_and_stages_the_tx1000_list()
    {
        var page = await Page();
        // Two sounds, one category, one sequence.
        Assert.Equal((2, 1, 1), (page.SoundFileCount, page.CategoryCount, page.FoxCastFileCount));

        var destination = Path.Combine(_root, "backups");
        page.BackupDestinationPath = destination;
        page.IncludeModelAndTimestamp = true;
        Assert.StartsWith(Path.Combine(destination, "NX4"), page.ResolvedPathPreview);
        Assert.Equal(destination, new SettingsService(Path.Combine(_root, "appdata")).Current.BackupDestinationPath);

        await page.PerformBackupCommand.ExecuteAsync(null);
        Assert.False(page.BackupResultIsError);
        // Four files: both sounds, the categories file and the sequence; notes.txt is left out.
        Assert.StartsWith("4 files backed up", page.BackupResultMessage);
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(destination, "NX4")));
        Assert.Equal(["000 Coyote Howl.wav", "001 Red Fox.wav", "categories.txt", "S00 Morning.seq"], Files(backup));

        // The device is changed before restoring: 001 removed, 002 added. Restore must bring 001
        // back and remove 002.
        File.Delete(Path.Combine(_device, "001 Red Fox.wav"));
        Write("002 Crow.wav");
        _dialogs.Folder = backup;
        await page.BrowseRestoreSourceCommand.ExecuteAsync(null);
        Assert.Equal(2, page.RestorePreview!.SoundFileCount);

        await page.RestoreCommand.ExecuteAsync(null);
        Assert.False(page.RestoreResultIsError);
        Assert.Equal(Files(backup).Append("notes.txt").Order(), Files(_device));
        Assert.Equal([0, 1], _session.Snapshot!.Sounds.Select(s => s.Number));
        Assert.Contains("TX1000", page.RestoreResultMessage);
        Assert.Equal(2, _store.Load()!.SoundCount);
    }

    [Fact]
    public async Task A_folder_that_is_no_backup_is_refused_and_a_cancelled_backup_says_so()
    {
        var page = await Page();
        _dialogs.Folder = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;
        await page.BrowseRestoreSourceCommand.ExecuteAsync(null);
        Assert.True(page.RestorePreviewIsInvalid);
        Assert.False(page.RestoreCommand.CanExecute(null));

        // Enough files that the backup is still running when cancel arrives.
        for (var i = 2; i < 400; i++) Write($"{i:000} Sound.wav");
        page.BackupDestinationPath = Path.Combine(_root, "backups");
        var running = page.PerformBackupCommand.ExecuteAsync(null);
        page.CancelBackupCommand.Execute(null);
        await running;

        Assert.StartsWith("Backup cancelled.", page.BackupResultMessage);
        // The destination may not exist if the cancel came before the first copy.
        var copied = Directory.Exists(page.BackupDestinationPath) ? Directory.GetFiles(page.BackupDestinationPath).Length : 0;
        Assert.True(copied < 400);
        Assert.False(page.IsBackingUp);
    }

    [Fact]
    public async Task A_save_stages_the_sound_list_and_the_remote_receives_it_when_confirmed()
    {
        await Page();
        // RenameSound returns null when the rename succeeds.
        Assert.Null(_session.Layout!.RenameSound(0, "Lone Howl"));
        await _session.SaveAsync();
        Assert.Contains("TX1000", _session.LastSaveMessage);

        var remote = Directory.CreateDirectory(Path.Combine(_root, "TX1000")).FullName;
        // A declined offer writes nothing to the remote.
        _dialogs.Confirm = false;
        await _tx1000.OfferAsync(new RemoteDrive(remote));
        Assert.Empty(Directory.GetFiles(remote));

        _dialogs.Confirm = true;
        await _tx1000.OfferAsync(new RemoteDrive(remote));
        Assert.Contains("new sound list", _dialogs.Messages.Last());
        Assert.Equal("V2 2 1\n000 Lone Howl\n001 Red Fox\nFILELIST END\nS00 Morning\nSEQLIST END\n",
            File.ReadAllText(Path.Combine(remote, Tx1000Update.SoundListFileName)));
        Assert.Equal("Fox\r\n001\r\n", File.ReadAllText(Path.Combine(remote, "categories.txt")));
        // Delivering the list clears what was staged.
        Assert.False(_store.HasPending);
    }
}
