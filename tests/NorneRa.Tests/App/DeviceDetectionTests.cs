using NorneRa.App.Services;
using NorneRa.Core.Devices;
using NorneRa.Tests.Categories;
using NorneRa.Tests.Sounds;

namespace NorneRa.Tests.App;

/// <summary>Detection, session loading and eject over stand-in drive folders.</summary>
[Collection(nameof(PathChanges))]
public sealed class DeviceDetectionTests : IDisposable
{
    /// <summary>
    /// The longest any test waits for one event.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly string _root = Directory.CreateTempSubdirectory("nornera-drives-").FullName;
    private readonly string _device;
    private readonly string _remote;
    private readonly string _second;
    private readonly DeviceDetectionService _detection;

    public DeviceDetectionTests()
    {
        // The folder names act as drive labels: "X24 0042" is an X24 with unit id 0042. FUR and
        // TX1000 are only created inside tests.
        _device = Path.Combine(_root, "X24 0042");
        _remote = Path.Combine(_root, "TX1000");
        _second = Path.Combine(_root, "FUR");
        // MUSIC holds a numbered wav but must never be taken as a device.
        var other = Path.Combine(_root, "MUSIC");
        Directory.CreateDirectory(_device);
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(_device, "000 Coyote Howl.wav"), "RIFF");
        File.WriteAllText(Path.Combine(other, "001 Song.wav"), "RIFF");
        // FUR is searched before the X24 folder, so the second test shows that a connected device
        // isn't replaced by an earlier path that appears later.
        _detection = new DeviceDetectionService(string.Join(Path.PathSeparator, other, _second, _device, _remote));
    }

    public void Dispose()
    {
        _detection.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private static async Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        // Continuations run asynchronously, so the test doesn't resume inline on the thread
        // raising the event.
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult because the handler stays subscribed and may fire again.
        subscribe(value => raised.TrySetResult(value));
        return await raised.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task A_labelled_folder_connects_loads_the_session_and_disconnects_when_removed()
    {
        var session = new DeviceSession(_detection, new DialogService());
        await StandInDrive.ConnectAsync(_detection, session);

        var device = _detection.CurrentDevice!;
        Assert.Equal(DeviceModel.X24, device.Profile.Model);
        Assert.Equal(_device, device.RootPath);
        Assert.Equal("0042", device.UnitId);
        Assert.Equal(0, Assert.Single(session.Snapshot!.Sounds).Number);

        // Subscribed before the folder is created so the event can't be missed.
        var remote = Next<RemoteDrive>(done => _detection.Tx1000RemoteConnected += (_, r) => done(r));
        Directory.CreateDirectory(_remote);
        Assert.Equal(_remote, (await remote).RootPath);

        var gone = Next<bool>(done => _detection.DeviceDisconnected += (_, _) => done(true));
        Directory.Delete(_device, recursive: true);
        await gone;
        Assert.Null(_detection.CurrentDevice);
        Assert.Null(session.Snapshot);
    }

    [Fact]
    public async Task The_connected_device_stays_while_its_drive_is_there_and_another_is_taken_once_it_is_gone()
    {
        var connected = Next<ConnectedDevice>(done => _detection.DeviceConnected += (_, d) => done(d));
        _detection.Start();
        await connected;
        var disconnects = 0;
        _detection.DeviceDisconnected += (_, _) => disconnects++;

        Directory.CreateDirectory(_second);
        // Gives detection time to see FUR; the X24 must stay and no disconnect may be raised.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        Assert.Equal((DeviceModel.X24, 0), (_detection.CurrentDevice!.Profile.Model, disconnects));

        var next = Next<ConnectedDevice>(done => _detection.DeviceConnected += (_, d) => done(d));
        Directory.Delete(_device, recursive: true);
        Assert.Equal(DeviceModel.FUR, (await next).Profile.Model);
    }

    [Fact]
    public async Task Eject_through_the_stand_in_unplugs_the_folder_and_a_failure_comes_back_as_a_message()
    {
        var stubs = Path.Combine(FindRepoRoot(), "stubs");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        try
        {
            var connected = Next<ConnectedDevice>(done => _detection.DeviceConnected += (_, d) => done(d));
            _detection.Start();
            var device = await connected;

            var eject = new DeviceEjectService();
            // Detection is stopped for the eject. The disconnect handler is attached before the
            // restart, so the disappearance is caught then.
            _detection.Stop();
            var result = await eject.EjectAsync(device);
            var gone = Next<bool>(done => _detection.DeviceDisconnected += (_, _) => done(true));
            _detection.Start();
            await gone;

            Assert.True(result.Success, result.ErrorMessage);
            Assert.True(Directory.Exists(_device + ".ejected"));

            // The folder is gone now, so a second eject of the same device must fail with a
            // message.
            var again = await eject.EjectAsync(device);
            Assert.False(again.Success);
            Assert.Contains("no such device folder", again.ErrorMessage);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    private static string FindRepoRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "NorneRa.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
