using NorneRa.App.Services;

namespace NorneRa.Tests.Sounds;

/// <summary>A device that is plugged in from the start: the folder and profile a test gives.</summary>
internal sealed class TestDetection(ConnectedDevice device) : IDeviceDetectionService
{
    public ConnectedDevice? CurrentDevice => device;
    public RemoteDrive? CurrentRemote => null;

    public event EventHandler<ConnectedDevice>? DeviceConnected { add { } remove { } }
    public event EventHandler? DeviceDisconnected { add { } remove { } }
    public event EventHandler<RemoteDrive>? Tx1000RemoteConnected { add { } remove { } }

    public void Start() { }
    public void Stop() { }
}
