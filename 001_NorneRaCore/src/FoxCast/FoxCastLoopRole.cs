namespace NorneRa.Core.FoxCast;

/// <summary>A command's role in a FoxCast loop.</summary>
public enum FoxCastLoopRole
{
    /// <summary>
    /// None is 0, the default for a command outside a loop.
    /// </summary>
    None,
    Start,
    End
}
