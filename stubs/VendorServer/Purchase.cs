namespace NorneRa.Stubs;

/// <summary>A pack bought by an account on the stand-in store, and how often it was downloaded.</summary>
public sealed class Purchase(string username, string dlcId, string purchaseDate, string invoiceNumber)
{
    /// <summary>The account that bought the pack.</summary>
    public string Username { get; } = username;

    /// <summary>The pack's id, the name of its folder under data/packs.</summary>
    public string DlcId { get; } = dlcId;

    /// <summary>The day of purchase, yyyy-MM-dd.</summary>
    public string PurchaseDate { get; } = purchaseDate;

    /// <summary>The invoice number shown with the purchase.</summary>
    public string InvoiceNumber { get; } = invoiceNumber;

    /// <summary>How many times the pack was downloaded.</summary>
    public int DownloadCount;
}
