namespace NorneRa.Core.Printing;

/// <summary>A label's font face.</summary>
public enum LabelFont
{
    /// <summary>
    /// Regular is 0, so it is the default face.
    /// </summary>
    Regular,
    Bold
}
