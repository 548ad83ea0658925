namespace NorneRa.Core.Tx1000;

public sealed record Tx1000TransferResult(bool Succeeded, string? Error);

/// <summary>
/// Sends a waiting TX1000 file list to the unit: the sound list and, when one is staged, the
/// categories file, both at the unit's root. The staged files are cleared once sent.
/// </summary>
public static class Tx1000Transfer
{
    /// <param name="remoteRoot">e.g. /Volumes/TX1000</param>
    public static Tx1000TransferResult Run(Tx1000PendingStore store, string remoteRoot)
    {
        // Unreadable staging also gives null here, so it is reported as nothing waiting.
        var pending = store.Load();
        if (pending is null)
        {
            return new Tx1000TransferResult(false, "Nothing is waiting to be sent to the TX1000.");
        }

        if (!Directory.Exists(remoteRoot))
        {
            return new Tx1000TransferResult(false, "The TX1000 isn't available. Is it still connected?");
        }

        try
        {
            // If a later step throws, this copy may already be on the unit. The staging is kept,
            // so a retry sends everything again.
            File.Copy(store.SoundListPath, Path.Combine(remoteRoot, Tx1000Update.SoundListFileName), overwrite: true);

            // Without a staged categories file, any old one on the unit is removed.
            var categoriesDestination = Path.Combine(remoteRoot, "categories.txt");
            if (pending.HasCategories)
            {
                File.Copy(store.CategoriesPath, categoriesDestination, overwrite: true);
            }
            else if (File.Exists(categoriesDestination))
            {
                File.Delete(categoriesDestination);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Tx1000TransferResult(false, "Couldn't write to the TX1000: " + ex.Message);
        }

        // This is reached only when every write to the unit succeeded.
        store.Clear();
        return new Tx1000TransferResult(true, null);
    }
}
