using NorneRa.App.Utils;
using NorneRa.Core.Tx1000;

namespace NorneRa.App.Services;

/// <summary>
/// Keeps a TX1000 remote's sound list in step with its device: after a save or restore, the new
/// list waits in the app's data folder, and it is sent when the remote's stick is plugged in.
/// </summary>
public sealed class Tx1000UpdateService : ITx1000UpdateService
{
    private readonly IDialogService _dialogs;
    private readonly Tx1000PendingStore _store;

    /// <param name="dialogs">Asks before writing to the remote and reports how it went.</param>
    /// <param name="store">Where the update waits; a folder in the app's data folder when null.</param>
    public Tx1000UpdateService(IDialogService dialogs, Tx1000PendingStore? store = null)
    {
        _dialogs = dialogs;
        _store = store ?? new Tx1000PendingStore(Path.Combine(UserFolders.AppData, "Tx1000"));
    }

    /// <summary>
    /// Stages the device's sound list for its TX1000 when its profile needs one; returns the note
    /// for the result message, or null when there is nothing to tell.
    /// </summary>
    public async Task<string?> RecordAfterChangeAsync(ConnectedDevice device)
    {
        if (!device.Profile.NeedsTx1000Update)
            return null;

        try
        {
            var package = await Task.Run(() => Tx1000Update.FromDevice(device.Profile, device.RootPath));
            if (package is null)
                return null;
            _store.Save(package);
            return $"Your TX1000 needs the new sound list ({Plural(package.SoundCount, "sound")}): " +
                   "plug in the TX1000's stick and the app will send it.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Stage TX1000 update", ex);
            return $"The TX1000's sound list couldn't be prepared: {ex.Message}";
        }
    }

    /// <summary>
    /// When a sound list is waiting, asks whether to send it to the remote just plugged in, sends
    /// it, and reports the outcome.
    /// </summary>
    public async Task OfferAsync(RemoteDrive remote)
    {
        if (_store.Load() is not { } pending)
            return;

        var contents = Plural(pending.SoundCount, "sound") + ", " + Plural(pending.SequenceCount, "sequence")
                       + (pending.HasCategories ? " and categories" : "");
        if (!await _dialogs.ShowConfirmAsync("Update the TX1000",
                $"A TX1000 is connected. Send it the sound list saved from the {pending.UnitName} " +
                $"on {pending.SavedAt:g} ({contents})?", "Send to TX1000"))
            return;

        var result = await Task.Run(() => Tx1000Transfer.Run(_store, remote.RootPath));
        if (result.Succeeded)
            await _dialogs.ShowAlertAsync("TX1000 updated",
                "The TX1000 has the new sound list. Eject its stick before unplugging it.");
        else
            await _dialogs.ShowAlertAsync("TX1000 not updated", result.Error ?? "The transfer failed.");
    }

    private static string Plural(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";
}
