using NorneRa.Core.FoxCast;

namespace NorneRa.Core.Editing;

public sealed partial record LayoutStep
{
    /// <summary>True for a step that plays a sound, whether or not the sound is still there.</summary>
    public bool IsSoundStep => string.Equals(Command, FoxCastLine.SoundCommand, StringComparison.OrdinalIgnoreCase);
}
