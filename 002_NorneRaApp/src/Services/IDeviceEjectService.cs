/*
 * Contract for ejecting a connected device asynchronously, with the outcome returned as a
 * DeviceEjectResult.
 */
using System.Threading.Tasks;

namespace NorneRa.App.Services;

public interface IDeviceEjectService
{
    Task<DeviceEjectResult> EjectAsync(ConnectedDevice device);
}
