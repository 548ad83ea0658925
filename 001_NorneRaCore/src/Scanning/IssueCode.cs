/*
 * Names each kind of finding a scan can report, grouped by subject: sound numbers and files, the
 * categories list, FoxCast entries, then storage. Values are implicit positions, so adding a
 * member anywhere but the end renumbers every member after it.
 */
namespace NorneRa.Core.Scanning;

/// <summary>What a scan found.</summary>
public enum IssueCode
{
    /// <summary>
    /// NumberGap is zero, so an unset code reads as a gap.
    /// </summary>
    NumberGap,
    DuplicateNumber,
    SoundNameTooLong,
    UnsupportedFormat,
    UnnumberedAudioFile,
    LeftoverTempFile,
    StrayFileMistaken,
    CategoriesFileMissing,
    CategoriesParseProblem,
    CategoryReferencesMissingSound,
    SoundNotInAnyCategory,
    SoundRepeatedInCategories,
    EmptyCategory,
    DuplicateCategoryName,
    TooManyCategories,
    TooManyCategoryEntries,
    CategoryNameTooLong,
    CategoryNameBadStart,
    FoxCastParseProblem,
    FoxCastReferencesMissingSound,
    DuplicateFoxCastSlot,
    FoxCastSlotOutOfRange,
    FoxCastNameTooLong,
    FoxCastUnknownCommand,
    FoxCastBadArguments,
    FoxCastValueOutOfRange,
    FoxCastMissingEnding,
    FoxCastBadStart,
    FoxCastCommandsAfterEnding,
    FoxCastSoundBeforeVolume,
    FoxCastMisplacedCommand,
    FoxCastJukeboxWraps,
    FoxCastSequenceGap,
    FoxCastTooManySteps,
    FoxCastNotLoaded,
    FoxCastLoopProblem,
    FoxCastValuesOutOfOrder,
    /// <summary>The free space on the device couldn't be checked.</summary>
    StorageCheckFailed
}
