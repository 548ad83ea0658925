namespace NorneRa.Core.Editing;

/// <summary>
/// One file operation of a save - a step rather than an action, so a whole save is
/// a planned list that can be tested and reported before anything touches the card.
/// </summary>
public enum SaveStepKind
{
    /// <summary>Remove a file.</summary>
    Delete,

    /// <summary>Move a kept file out of the way, so an exchange cannot overwrite it.</summary>
    RenameToTemp,

    /// <summary>A renamed-away file moving on to its destination.</summary>
    RenameFromTemp,

    /// <summary>Copy a new sound file onto the device.</summary>
    Copy,

    /// <summary>Write a text file.</summary>
    WriteText
}
