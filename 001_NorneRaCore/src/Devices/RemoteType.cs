namespace NorneRa.Core.Devices;

/// <summary>
/// Radio remote kinds.
/// </summary>
public enum RemoteType
{
    /// <summary>
    /// No remote.
    /// </summary>
    None,

    /// <summary>
    /// Implicit values by position, with None as 0.
    /// </summary>
    Tx24,

    Tx9,

    Tx200,

    Tx5lr,

    Tx500,

    Tx505,

    Tx915,

    Tx433,

    Tx433Xl,

    Tx1000
}
