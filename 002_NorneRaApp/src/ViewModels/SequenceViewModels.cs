using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.Core.FoxCast;

namespace NorneRa.App.ViewModels;

/// <summary>
/// One cell in the sequence list.
/// </summary>
public sealed class SequenceRowViewModel
{
    private int _slot;
    private string? _name;
    private bool _isBlocked;
    private bool _hasErrors;
    private bool _isNew;
    private bool _hasChanges;

    public SequenceRowViewModel(
        int slot, string? name, bool isBlocked,
        bool hasErrors, bool isNew, bool hasChanges)
    {
        _slot = slot;
        _name = name;
        _isBlocked = isBlocked;
        _hasErrors = hasErrors;
        _isNew = isNew;
        _hasChanges = hasChanges;
    }

    public int Slot => _slot;
    /// <summary>
    /// Slot 3 reads "S03"; slots of 100 or more keep all their digits.
    /// </summary>
    public string SlotText => $"S{_slot:D2}";
    public bool IsEmpty => _name == null;
    public bool IsBlocked => _isBlocked;
    public bool IsInUse => _name != null;

    /// <summary>
    /// A slot with no name is empty unless it is blocked, in which case its text says why it can't
    /// be used.
    /// </summary>
    public string Name => _name ?? (_isBlocked ? "Used by files this app can't edit" : "Empty");

    /// <summary>
    /// What to show on a used sequence. Errors take precedence over
    /// "edited".
    /// </summary>
    public string? BadgeText => _name == null
        ? null
        : _hasErrors ? "INVALID"
        : _isNew ? "NEW"
        : _hasChanges ? "EDITED" : null;

    public bool HasBadge => BadgeText != null;
    /// <summary>
    /// Matches BadgeText: red only when the INVALID badge is actually shown.
    /// </summary>
    public bool IsBadgeError => _hasErrors && _name != null;
}

/// <summary>
/// One button in the command palettes below the step list. Greyed-out
/// ones can't be added here; the tooltip says why.
/// </summary>
public sealed class PaletteItemViewModel
{
    private FoxCastCommandSpec _spec;
    private bool _isEnabled;

    public PaletteItemViewModel(FoxCastCommandSpec spec, bool isEnabled)
    {
        _spec = spec;
        _isEnabled = isEnabled;
    }

    public FoxCastCommandSpec Spec => _spec;
    public string Name => _spec.Name;
    /// <summary>
    /// The hint is added only to a disabled command that has a step it must follow; a command
    /// disabled without one shows just its description.
    /// </summary>
    public string Tooltip => _isEnabled || _spec.MustFollow == null
        ? _spec.Description
        : $"{_spec.Description} Select the step it goes after first.";

    public bool IsEnabled => _isEnabled;
}

/// <summary>
/// One row in the step list. <see cref="Problem"/> is set when the
/// step has a problem.
/// </summary>
public sealed class StepRowViewModel
{
    private int _index;
    private string _keyword;
    private string _detail;
    private bool _isEnding;
    private bool _isIgnored;
    private bool _isMissingSound;
    private string? _problem;

    public StepRowViewModel(
        int index, string keyword, string detail,
        bool isEnding, bool isIgnored,
        bool isMissingSound, string? problem)
    {
        _index = index;
        _keyword = keyword;
        _detail = detail;
        _isEnding = isEnding;
        _isIgnored = isIgnored;
        _isMissingSound = isMissingSound;
        _problem = problem;
    }

    public int Index => _index;
    /// <summary>
    /// Index is zero-based; the strip shows steps counted from 1.
    /// </summary>
    public string NumberText => (_index + 1).ToString();
    public string Keyword => _keyword;
    public string Detail => _detail;
    public bool IsEnding => _isEnding;
    public bool IsIgnored => _isIgnored;
    public bool IsMissingSound => _isMissingSound;
    public string? Problem => _problem;
    /// <summary>
    /// The problem text itself is the flag, so an empty string still counts as a problem.
    /// </summary>
    public bool HasProblem => _problem != null;
}
