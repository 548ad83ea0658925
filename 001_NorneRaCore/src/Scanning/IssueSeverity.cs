namespace NorneRa.Core.Scanning;

/// <summary>
/// How bad an issue is. Which severity a code carries is a decision of this
/// program, not of the device.
/// </summary>
public enum IssueSeverity
{
    /// <summary>Nothing to fix.</summary>
    Info,

    /// <summary>The device reads past it; saving the sounds still works.</summary>
    Warning,

    /// <summary>Saving is blocked until this is fixed.</summary>
    Error
}
