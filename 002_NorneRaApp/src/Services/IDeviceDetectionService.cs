/*
 * Contract for watching devices: Start and Stop bracket monitoring, nullable properties hold the
 * current device and remote, and events report changes.
 */
using System;

namespace NorneRa.App.Services;

public interface IDeviceDetectionService
{
    ConnectedDevice? CurrentDevice { get; }
    RemoteDrive? CurrentRemote { get; }

    event EventHandler<ConnectedDevice>? DeviceConnected;
    event EventHandler? DeviceDisconnected;
    event EventHandler<RemoteDrive>? Tx1000RemoteConnected;

    void Start();
    void Stop();
}
