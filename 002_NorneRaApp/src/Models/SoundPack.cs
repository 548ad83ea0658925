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
    IReadOnlyList<string> Files);
