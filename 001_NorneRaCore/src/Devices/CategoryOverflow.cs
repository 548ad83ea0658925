namespace NorneRa.Core.Devices;

/// <summary>
/// What a device does with more categories or entries than it has slots for.
/// </summary>
public enum CategoryOverflow
{
    /// <summary>Everything past the slot limit is ignored.</summary>
    IgnoresExtras,

    /// <summary>
    /// The whole list is not loaded when there are extra entries or categories.
    /// </summary>
    DropsWholeList
}
