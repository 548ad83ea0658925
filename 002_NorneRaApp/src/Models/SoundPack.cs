using System.Globalization;

namespace NorneRa.App.Models;

/// <summary>
/// A paid download's record: its id, purchase details, how often it was downloaded,
/// and the files it consists of.
/// </summary>
public sealed record SoundPack(
    string DlcId,
    string PurchaseDate,
    string InvoiceNumber,
    int DownloadCount,
    IReadOnlyList<string> Files)
{
    /// <summary>The name the store lists the pack under: its id.</summary>
    public string Name => DlcId;

    /// <summary>The purchase date as "Mar 5, 2026", or as the server wrote it when it is no date.</summary>
    public string PurchasedDisplay =>
        DateTime.TryParse(PurchaseDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
            ? date.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
            : PurchaseDate;
}
