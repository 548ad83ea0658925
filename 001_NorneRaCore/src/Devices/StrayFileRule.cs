namespace NorneRa.Core.Devices;

/// <summary>
/// Which files the device's menu app mistakes for sound files.
/// </summary>
public enum StrayFileRule
{
    /// <summary>No known strays.</summary>
    None,

    /// <summary>
    /// Every .txt file whose 8-character prefix parses as a number.
    /// </summary>
    X24Lineage,

    /// <summary>
    /// Any .txt file at all.
    /// </summary>
    AnyTxtFile
}
