/*
 * Contract with two async calls, one taking a connected device and one taking a remote drive.
 */
using System.Threading.Tasks;

namespace NorneRa.App.Services;

public interface ITx1000UpdateService
{
    Task<string?> RecordAfterChangeAsync(ConnectedDevice device);
    Task OfferAsync(RemoteDrive remote);
}
