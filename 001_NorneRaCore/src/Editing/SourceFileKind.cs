/*
 * Two states with no explicit values, so Ready, zero, is the default.
 */
namespace NorneRa.Core.Editing;

public enum SourceFileKind
{
    Ready,
    Unsupported
}
