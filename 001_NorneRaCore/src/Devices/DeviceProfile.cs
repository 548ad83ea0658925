/*
 * Describes one kind of device: its remote type, file rules, volume label and the limits for
 * sounds, categories and FoxCast. Many values are derived rather than stored. Category limits come
 * from an explicit override, else from the remote type, else from the Tx1000 limits, and each of
 * the three numeric limits can also be set on its own. Gap permission follows the same
 * override-else-remote-type pattern. Extension checks ignore case, and the label check accepts
 * either the exact label or a serial-suffixed form.
 */
using NorneRa.Core.FoxCast;
using NorneRa.Core.Printing;

namespace NorneRa.Core.Devices;

public sealed class DeviceProfile
{
    /// <summary>
    /// Last resort in Limits, used when neither CategoryLimitsOverride nor the profile's own remote
    /// type supplies category limits.
    /// </summary>
    private static readonly RemoteCategoryLimits FallbackLimits =
        RemoteTypeInfo.CategoryLimits(RemoteType.Tx1000)!;

    /// <summary>
    /// A volume label must have exactly this length for MatchesVolumeLabel to accept the form with
    /// a space and a serial after it.
    /// </summary>
    public const int SerialLabelLength = 3;

    public required DeviceModel Model { get; init; }
    public required string DisplayName { get; init; }
    public required RemoteType Remote { get; init; }

    public bool AllowsGaps =>
        GapsAllowedOverride ?? RemoteTypeInfo.AllowsGaps(Remote);

    public bool? GapsAllowedOverride { get; init; }

    public bool NeedsTx1000Update { get; init; }

    public RadioChannelRange? RadioChannel { get; init; }

    public bool SupportsRadioChannel => RadioChannel != null;

    public StrayFileRule StrayFiles { get; init; }

    public GapEffect GapEffect { get; init; }

    public required string VolumeLabel { get; init; }

    public string SoundsFolder { get; init; } = "";

    public int SlotCount { get; init; } = 1000;

    public int MaxSoundNameLength { get; init; } = 32;

    public required IReadOnlyList<string> PlayableExtensions { get; init; }

    public required IReadOnlyList<string> UnsupportedExtensions { get; init; }

    public IReadOnlyDictionary<string, string> UnsupportedHints { get; init; } =
        new Dictionary<string, string>();

    public string CategoriesFileName { get; init; } = "categories.txt";

    public bool SupportsCategories => !string.IsNullOrEmpty(CategoriesFileName);

    public RemoteCategoryLimits? CategoryLimitsOverride { get; init; }

    private RemoteCategoryLimits Limits =>
        CategoryLimitsOverride ?? RemoteTypeInfo.CategoryLimits(Remote) ?? FallbackLimits;

    /// <summary>
    /// A value given at init wins; otherwise the value is read from Limits on every access, so it
    /// follows any override or remote type.
    /// </summary>
    public int MaxCategories { get => _maxCategories ?? Limits.MaxCategories; init => _maxCategories = value; }

    public int MaxCategoryEntries { get => _maxCategoryEntries ?? Limits.MaxEntries; init => _maxCategoryEntries = value; }

    public int MaxCategoryNameLength { get => _maxCategoryNameLength ?? Limits.NameLength; init => _maxCategoryNameLength = value; }

    /// <summary>
    /// Unlike the three numeric limits, the overflow behaviour has no per-property override and
    /// always comes from Limits.
    /// </summary>
    public CategoryOverflow CategoryOverflow => Limits.Overflow;

    private int? _maxCategories;
    private int? _maxCategoryEntries;
    private int? _maxCategoryNameLength;

    public bool RequiresContiguousSequences { get; init; }

    public bool NumbersArePositions => GapEffect == GapEffect.ShiftsLaterSounds;

    public int FoxCastSlotCount { get; init; } = 20;

    public int MaxFoxCastNameLength { get; init; } = 32;

    public int? FoxCastNeedsAtMostSounds { get; init; }

    public required FoxCastCommandSet FoxCastCommands { get; init; }

    /// <summary>
    /// FoxCast support is derived rather than set: it is true when the command set holds at least
    /// one command.
    /// </summary>
    public bool SupportsFoxCast => FoxCastCommands.Commands.Count > 0;

    public LabelSpec? Labels { get; init; }

    public bool SupportsLabels => Labels != null;

    public bool IsPlayable(string extension) =>
        PlayableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Scans the keys with a case-insensitive comparison, so the dictionary's own comparer does not
    /// matter; when no key matches, the default pair is returned and its null Value becomes the
    /// result.
    /// </summary>
    public string? UnsupportedHintFor(string extension) =>
        UnsupportedHints.FirstOrDefault(kv =>
            string.Equals(kv.Key, extension, StringComparison.OrdinalIgnoreCase)).Value;

    public string DescribeUnsupported(string extension, string what)
    {
        // The extension is lowercased only for the message, so ".FLAC" appears as ".flac"; a hint,
        // if one exists, is appended after a space.
        var text = $"{DisplayName} doesn't support {extension.ToLowerInvariant()} files ({what}).";
        var hint = UnsupportedHintFor(extension);
        return hint == null ? text : text + " " + hint;
    }

    public bool IsUnsupported(string extension) =>
        UnsupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

    public bool IsKnownAudio(string extension) =>
        IsPlayable(extension) || IsUnsupported(extension);

    public bool LabelMayCarrySerial => VolumeLabel.Length == SerialLabelLength;

    /// <summary>
    /// With VolumeLabel "ABC": "abc" matches, and " ABC 123 " trims to "ABC 123" and matches
    /// through the serial form. "ABCD" fails because index 3 is not a space. Null or
    /// whitespace-only input returns false.
    /// </summary>
    public bool MatchesVolumeLabel(string? label)
    {
        var value = label?.Trim();
        if (string.IsNullOrEmpty(value))
            return false;

        if (string.Equals(value, VolumeLabel, StringComparison.OrdinalIgnoreCase))
            return true;

        return LabelMayCarrySerial
            && value.Length > SerialLabelLength
            && value[SerialLabelLength] == ' '
            && string.Equals(value[..SerialLabelLength], VolumeLabel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts no serial suffix, and only surrounding whitespace is ignored.
    /// </summary>
    public bool MatchesVolumeLabelExactly(string? label) =>
        string.Equals(label?.Trim(), VolumeLabel, StringComparison.OrdinalIgnoreCase);
}
