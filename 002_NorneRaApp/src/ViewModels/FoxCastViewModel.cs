/*
 * Mirrors the device session's state into bindable properties and turns the session's shared
 * layout into a sequence list, step rows, findings and two command palettes for the FOXCAST
 * editor. Session events drive it: Loaded and Cleared reset the sound-length cache and rebuild or
 * empty the tables, StateChanged only copies flags, and Edited from another screen reloads. Each
 * user command changes the layout, mostly through EditAsync, which shows a refusal or else tells
 * the session and calls Refresh. Refresh rebuilds the rows and restores the selection, and
 * RebuildSteps then derives the steps, findings and palettes for the selected slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.Core.Editing;
using NorneRa.Core.FoxCast;
using NorneRa.Core.Scanning;

namespace NorneRa.App.ViewModels;

/// <summary>The FOXCAST screen: the sequences on one device.</summary>
/// <remarks>
/// This screen edits the session's copy of the layout, <see cref="IDeviceSession.Layout"/>, which
/// other screens edit too; an edit made elsewhere reloads the tables here. Save and Discard go
/// through the session.
/// </remarks>
public partial class FoxCastViewModel : ViewModelBase
{
    /// <summary>
    /// The session owns the layout; this class reads it through Layout on every use instead of
    /// keeping its own reference, so a reload elsewhere is seen at once.
    /// </summary>
    private readonly IDeviceSession _session;
    private readonly IDialogService _dialogs;

    // The screen's own cache of sound lengths, keyed by sound.
    private readonly ConcurrentDictionary<LayoutSound, TimeSpan?> _lengths = new();

    /// <summary>The sounds on the connected device.</summary>
    private DeviceLayout? Layout { get => _session.Layout; }

    /// <summary>The file's length, if it has one the session knows where to find.</summary>
    private TimeSpan? LengthOf(LayoutSound sound)
    {
        // A null result is cached as well, so a sound with no findable file or no readable length
        // is not looked up again until Loaded or Cleared empties the cache.
        if (_lengths.TryGetValue(sound, out var cached)) return cached;

        // Without a recorded path, look for the file under its original name in the device's sounds folder.
        var path = sound.SourcePath
            ?? (sound.OriginalFileName is { } name
                && _session.DeviceRootPath is { } root
                && Layout is { } layout
                ? System.IO.Path.Combine(DeviceContentsReader.SoundsFolderPath(layout.Profile, root), name)
                : null);
        // LengthOf runs both on the UI path in BuildStepRow and inside Task.Run in
        // PromptSoundStepAsync, so the cache is a concurrent dictionary written with the indexer.
        return _lengths[sound] = path is null ? null : Core.Audio.SoundLength.Read(path);
    }

    /// <summary>
    /// Wires the session events; nothing is built here, so the tables stay empty until the first
    /// Loaded or Edited event.
    /// </summary>
    public FoxCastViewModel(IDeviceSession session, IDialogService dialogs)
    {
        _session = session;
        _dialogs = dialogs;

        // Order matters: the cache is cleared first so step rows re-read lengths, and
        // SyncFromSession runs before Refresh so CanEdit and the palettes see the current saving
        // state.
        _session.Loaded += (_, _) => { _lengths.Clear(); SyncFromSession(); Refresh(resetSelection: true); };
        // Empties the cache and every table; Clear also rebuilds empty step and palette lists.
        _session.Cleared += (_, _) => { _lengths.Clear(); Clear(); };
        // StateChanged only copies flags and rebuilds palettes when saving starts or stops; it
        // never reloads the tables.
        _session.StateChanged += (_, _) => SyncFromSession();

        // Reload the tables when another screen edits this layout: it may have renumbered
        // or deleted a sound these tables still name.
        _session.Edited += source => { if (!ReferenceEquals(source, this)) Refresh(); };
    }

    // --- Screen state (synced from the session) -------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEditor), nameof(ShowUnsupported))]
    private bool _isDeviceConnected;

    /// <summary>The connected unit supports FOXCAST sequences.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEditor), nameof(ShowUnsupported), nameof(UnsupportedMessage))]
    private bool _supportsFoxCast = true;

    /// <summary>What the unit calls itself, for wording ("doesn't support FOXCAST sequences").</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnsupportedMessage))]
    private string _modelName = "";
    /// <summary>
    /// Each of these is copied verbatim from the session in SyncFromSession and is not written
    /// anywhere else in this class.
    /// </summary>
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private string? _scanError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditBlocked))]
    private string? _editBlockedReason;
    [ObservableProperty] private bool _isSaving;
    /// <summary>
    /// IsDirty gates CanSaveOrDiscard, but the commands only re-read it when UpdateCommandStates
    /// runs.
    /// </summary>
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string _saveProgressText = "";
    [ObservableProperty] private double _saveProgressPercent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastSaveMessage))]
    private string? _lastSaveMessage;

    // --- This screen's data ---------------------------------------------

    public bool ShowEditor => IsDeviceConnected && SupportsFoxCast;
    /// <summary>
    /// With a device connected exactly one of ShowEditor and ShowUnsupported is true; with none
    /// both are false. SupportsFoxCast starts true and falls back to true without a snapshot, so
    /// the unsupported text only shows once a profile says no.
    /// </summary>
    public bool ShowUnsupported => IsDeviceConnected && !SupportsFoxCast;
    public string UnsupportedMessage => $"The {ModelName} doesn't support FOXCAST sequences.";
    public bool IsEditBlocked => EditBlockedReason is not null;
    public bool HasLastSaveMessage => LastSaveMessage is not null;

    // Edits need a layout and wait until a save in flight is over.
    public bool CanEdit => Layout is not null && !IsSaving;

    /// <summary>
    /// Set only in Refresh and Clear; null means either the model allows gaps or there are none.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSequenceGap))]
    private string? _sequenceGapMessage;
    public bool HasSequenceGap => SequenceGapMessage is not null;

    /// <summary>
    /// Replaced with a new list on every Refresh rather than changed in place, so bindings get a
    /// property change each time.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SequenceRowViewModel> _sequences = System.Array.Empty<SequenceRowViewModel>();
    [ObservableProperty] private string _sequenceSummary = "";

    /// <summary>
    /// Can hold an empty or blocked slot row; HasSelectedSequence and SelectedTitle count only rows
    /// that are in use, while NewSequenceAsync uses a selected empty row as its target.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedTitle), nameof(HasSelectedSequence))]
    private SequenceRowViewModel? _selectedSequence;
    public bool HasSelectedSequence => SelectedSequence is { IsInUse: true };
    public string SelectedTitle =>
        SelectedSequence is { IsInUse: true } row && Layout is { } layout
            ? layout.FileNameOf(row.Slot)
            : "No sequence selected";

    [ObservableProperty] private IReadOnlyList<StepRowViewModel> _steps = System.Array.Empty<StepRowViewModel>();
    [ObservableProperty] private StepRowViewModel? _selectedStep;
    /// <summary>
    /// Both palettes are rebuilt together by BuildPalette whenever the selected sequence, the
    /// selected step or the saving state changes.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<PaletteItemViewModel> _stepPalette = System.Array.Empty<PaletteItemViewModel>();
    [ObservableProperty] private IReadOnlyList<PaletteItemViewModel> _endingPalette = System.Array.Empty<PaletteItemViewModel>();

    /// <summary>
    /// Findings, HasFindings and HasIgnoredLines are always set together in RebuildSteps, so the
    /// flags never disagree with the list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<IssueItem> _findings = System.Array.Empty<IssueItem>();
    [ObservableProperty] private bool _hasFindings;
    [ObservableProperty] private bool _hasIgnoredLines;

    /// <summary>
    /// HasSteps is stored, not derived, so RebuildSteps sets it on both of its paths.
    /// </summary>
    [ObservableProperty] private bool _hasSteps;
    [ObservableProperty] private string _runTimeText = "";

    /// <summary>Where to insert the next command: after the selected step, or at the end.</summary>
    private int? SelectedInsertIndex =>
        SelectedStep is { IsEnding: false } step ? step.Index + 1 : null;

    /// <summary>
    /// Dropping the step selection here means any change of sequence starts with no step; Refresh
    /// calls RebuildSteps again afterwards with the step it wants to keep.
    /// </summary>
    partial void OnSelectedSequenceChanged(SequenceRowViewModel? value)
    {
        RebuildSteps(null);
        UpdateCommandStates();
    }

    // The palettes depend on where the next command would go.
    partial void OnSelectedStepChanged(StepRowViewModel? value)
    {
        // The palette depends on SelectedInsertIndex: with step 2 selected and not an ending,
        // commands are checked for index 3; with an ending or nothing selected, null is passed and
        // the end is checked.
        if (Layout is { } layout)
        {
            (StepPalette, EndingPalette) = BuildPalette(layout, SelectedSequence is { IsInUse: true } row ? row.Slot : null);
        }
        UpdateCommandStates();
    }

    /// <summary>
    /// Copies every flag from the session, then refreshes the palettes and command states that
    /// depend on them.
    /// </summary>
    private void SyncFromSession()
    {
        // Must be read before IsSaving is overwritten: if the view model had false and the session
        // now reports true, this is true and the palettes are rebuilt.
        var editabilityChanged = IsSaving != _session.IsSaving;
        IsDeviceConnected = _session.IsDeviceConnected;
        // Without a snapshot the model counts as supporting FOXCAST and has an empty name.
        SupportsFoxCast = _session.Snapshot?.Profile.SupportsFoxCast ?? true;
        ModelName = _session.Snapshot?.Profile.DisplayName ?? "";
        IsScanning = _session.IsScanning;
        ScanError = _session.ScanError;
        EditBlockedReason = _session.EditBlockedReason;
        IsSaving = _session.IsSaving;
        SaveProgressPercent = _session.SaveProgressPercent;
        SaveProgressText = _session.SaveProgressText;
        LastSaveMessage = _session.LastSaveMessage;
        // IsDirty drives CanSaveOrDiscard.
        IsDirty = _session.IsDirty;
        // CanEdit is a plain computed property with no generated change notice, so it is raised
        // here by hand.
        OnPropertyChanged(nameof(CanEdit));

        // The palettes were built with whether a save is in flight in mind (nothing to
        // add onto until it's over) and would otherwise keep that answer once it ends.
        // Rebuild them only when that changes.
        if (editabilityChanged && Layout is { } layout)
        {
            (StepPalette, EndingPalette) = BuildPalette(layout, SelectedSequence is { IsInUse: true } row ? row.Slot : null);
        }
        // CanExecute results are not re-read on their own; every flag copied above feeds at least
        // one of them.
        UpdateCommandStates();
    }

    [RelayCommand] private void DismissLastSaveMessage() => _session.DismissLastSaveMessage();

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync() => _session.RescanAsync();

    /// <summary>
    /// Blocked while a scan or a save is running.
    /// </summary>
    private bool CanRescan() => !IsScanning && !IsSaving;

    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))] private Task SaveAsync() => _session.SaveAsync();
    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))] private Task DiscardChangesAsync() => _session.DiscardAsync();
    /// <summary>
    /// Enabled only for unsaved changes with nothing running: IsDirty true, IsSaving false and
    /// IsScanning false.
    /// </summary>
    private bool CanSaveOrDiscard() => IsDirty && !IsSaving && !IsScanning;

    // --- Sequence list --------------------------------------------------

    private void Refresh(int? selectSlot = null, int? selectStep = null, bool resetSelection = false)
    {
        // Read once so the whole rebuild uses the same layout.
        var layout = Layout;
        // No layout means no device data, so everything is emptied instead.
        if (layout is null)
        {
            Clear();
            return;
        }

        // Refresh() keeps the current slot and step; Refresh(3) selects slot 3 with no step;
        // Refresh(3, 1) selects slot 3, step 1; resetSelection clears both unless a slot or step
        // is passed.
        var keepSlot = selectSlot ?? (resetSelection ? null : SelectedSequence?.Slot);
        // A newly chosen slot never inherits the old step index, since that index belonged to
        // another sequence.
        var keepStep = selectStep ?? (resetSelection || selectSlot is not null ? null : SelectedStep?.Index);

        // Rows are indexed by slot, so rows[k] is slot k.
        var rows = new List<SequenceRowViewModel>(layout.Sequences.Count);
        for (var slot = 0; slot < layout.Sequences.Count; slot++)
        {
            var sequence = layout.Sequences[slot];
            // One row per slot, empty ones too, so the gaps between sequences show.
            rows.Add(new SequenceRowViewModel(
                slot,
                sequence?.Name,
                layout.IsSequenceSlotBlocked(slot),
                sequence is not null && layout.Validate(sequence).Any(f => f.Severity == IssueSeverity.Error),
                sequence?.IsNew == true,
                layout.HasChanges(slot)));
        }
        // Assigned before SelectedSequence so the chosen row belongs to the list being shown.
        Sequences = rows;

        // The summary counts real sequences, not just the slots it shows.
        var used = rows.Count(r => r.IsInUse);
        // With 3 filled slots out of 10 this reads "3 of 10 sequences".
        SequenceSummary = $"{used} of {layout.Sequences.Count} sequences";

        // A gap is only reported on models that need the sequences numbered without a break.
        SequenceGapMessage = layout.Profile.RequiresContiguousSequences && layout.SequenceGaps is { Count: > 0 } gaps
            ? FoxCastNotes.GapMessage(layout.Profile.DisplayName, gaps)
            : null;

        // A slot outside the rows, such as -1 from moving slot 0 up, selects nothing; setting the
        // row also runs OnSelectedSequenceChanged, which rebuilds steps with none selected.
        SelectedSequence = keepSlot is { } k && k >= 0 && k < rows.Count ? rows[k] : null;

        // Second rebuild, now with the step to keep; the one triggered by the selection change had
        // none.
        RebuildSteps(keepStep);
        // CanEdit and SelectedTitle depend on layout contents that no generated property tracks,
        // so they are raised explicitly.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(SelectedTitle));
        UpdateCommandStates();
    }

    /// <summary>
    /// Leaves every table empty; setting SelectedSequence to null also rebuilds the step side.
    /// </summary>
    private void Clear()
    {
        Sequences = System.Array.Empty<SequenceRowViewModel>();
        SequenceSummary = "";
        SequenceGapMessage = null;
        SelectedSequence = null;
        RebuildSteps(null);
        UpdateCommandStates();
    }

    private void RebuildSteps(int? keepStepIndex)
    {
        // Only a row in use has steps; an empty or blocked slot row falls through to the reset
        // branch.
        var slot = SelectedSequence is { IsInUse: true } row ? row.Slot : (int?)null;
        var layout = Layout;
        var sequence = slot is { } i && layout is not null ? layout.Sequences[i] : null;

        // Covers no layout, no selection and a slot that is now empty; the palettes are still
        // rebuilt so every item reads as disabled.
        if (layout is null || slot is not { } slotIndex || sequence is null)
        {
            Steps = System.Array.Empty<StepRowViewModel>();
            SelectedStep = null;
            HasSteps = false;
            RunTimeText = "";
            Findings = System.Array.Empty<IssueItem>();
            HasFindings = false;
            HasIgnoredLines = false;
            (StepPalette, EndingPalette) = BuildPalette(layout, null);
            return;
        }

        // Command definitions come from the model's profile, so the same letter can mean different
        // things on different models.
        var commands = layout.Profile.FoxCastCommands;
        // Validated once here and reused for the row problems, the findings list and
        // HasIgnoredLines.
        var findings = layout.Validate(sequence);

        // Index the problems by step so each row can say what is wrong with it.
        var problemByStep = findings
            .Where(f => f.StepIndex is not null)
            .GroupBy(f => f.StepIndex!.Value)
            .ToDictionary(g => g.Key, g => g.First().Message);

        // The first non-sound step whose command is an ending, or -1 if there is none; later steps
        // are marked as coming after the ending.
        var ending = sequence.Steps.FindIndex(st => !st.IsSoundStep && commands.IsEnding(st.Command));
        Steps = sequence.Steps
            .Select((step, index) => BuildStepRow(layout, commands, step, index, ending, problemByStep))
            .ToList();
        // Set after Steps so it reflects the new list.
        HasSteps = Steps.Count > 0;

        // How long the sequence runs, using each sound's length where it is known.
        RunTimeText = HasSteps ? FoxCastRunTime.Estimate(commands, sequence.Steps, LengthOf).Describe() : "";

        // Clamped to the rows: keeping index 5 when only 4 steps remain selects index 3, and -1
        // after moving step 0 up selects index 0.
        SelectedStep = keepStepIndex is { } k && Steps.Count > 0 ? Steps[System.Math.Clamp(k, 0, Steps.Count - 1)] : null;

        // Step-specific findings are numbered from 1 for display, so StepIndex 2 reads "Step 3:
        // ...".
        var items = findings.Select(f => new IssueItem(
            f.Severity,
            f.StepIndex is { } s ? $"Step {s + 1}: {f.Message}" : f.Message)).ToList();

        // Tell the user when a jukebox ending on the last sequence wraps back to the first one.
        if (JukeboxIsLast(layout, commands, slotIndex, sequence, ending))
        {
            // First() can't fail here, because the selected slot itself holds a non-null sequence.
            var firstSlot = layout.Sequences
                .Select((s, i) => (Sequence: s, Slot: i))
                .First(x => x.Sequence is not null).Slot;
            // Added only to the shown list as information; it does not change HasIgnoredLines or
            // any row.
            items.Add(new IssueItem(IssueSeverity.Info,
                FoxCastNotes.JukeboxWrapsMessage(slotIndex, firstSlot)));
        }

        Findings = items;
        HasFindings = items.Count > 0;
        // True only when validation reported commands placed after the ending.
        HasIgnoredLines = findings.Any(f => f.Code == IssueCode.FoxCastCommandsAfterEnding);

        (StepPalette, EndingPalette) = BuildPalette(layout, slotIndex);
    }

    /// <summary>
    /// Whether the sequence ends with the jukebox command and no other sequence, managed
    /// or not, follows it.
    /// </summary>
    private static bool JukeboxIsLast(DeviceLayout layout, Core.FoxCast.FoxCastCommandSet commands, int slot, LayoutSequence sequence, int ending)
    {
        // No ending step means no jukebox ending.
        if (ending < 0) return false;
        var jukebox = commands.JukeboxCommand;
        // The letter compare ignores case; a model with no jukebox command never matches.
        if (jukebox is null || !string.Equals(sequence.Steps[ending].Command, jukebox, System.StringComparison.OrdinalIgnoreCase)) return false;
        // For slot 4 this is true only when managed slots 5 and up are all empty and no unmanaged
        // sequence sits above slot 4.
        return !layout.Sequences.Skip(slot + 1).Any(s => s is not null)
            && !layout.UnmanagedSequences.Any(e => e.Slot > slot);
    }

    /// <summary>
    /// Two palettes: the ordinary commands, and those that end a sequence.
    /// With no sequence selected, or while editing waits, nothing in them can be added.
    /// </summary>
    private (IReadOnlyList<PaletteItemViewModel> Steps, IReadOnlyList<PaletteItemViewModel> Endings) BuildPalette(DeviceLayout? layout, int? slot)
    {
        // Without a layout there is no command set to list.
        if (layout is null)
        {
            return (System.Array.Empty<PaletteItemViewModel>(), System.Array.Empty<PaletteItemViewModel>());
        }

        // With no slot or while editing is blocked the set is empty, so every item is disabled;
        // letters compare ignoring case to match the command set.
        var addable = slot is { } i && CanEdit
            ? layout.AddableCommands(i, SelectedInsertIndex).Select(c => c.Letter)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();

        // Every command of the model is listed, enabled or not, in the profile's order.
        var all = layout.Profile.FoxCastCommands.Commands
            .Select(spec => new PaletteItemViewModel(spec, addable.Contains(spec.Letter)))
            .ToList();

        // Splits the same items by IsEnding, keeping their order in each palette.
        return (all.Where(p => !p.Spec.IsEnding).ToList(),
                all.Where(p => p.Spec.IsEnding).ToList());
    }

    private StepRowViewModel BuildStepRow(DeviceLayout layout, Core.FoxCast.FoxCastCommandSet commands,
                                          LayoutStep step, int index, int ending, Dictionary<int, string> problems)
    {
        // An unknown command gives a null spec; the row then shows the raw command text as its
        // name.
        var spec = commands.Find(step.Command);
        var isEnding = spec?.IsEnding == true;
        // With the ending at index 3, steps 4 and up are flagged; with no ending (-1) none are.
        var afterEnding = ending >= 0 && index > ending;
        // problem stays null for steps with no finding; only the first message per step was kept.
        problems.TryGetValue(index, out var problem);

        if (step.IsSoundStep)
        {
            // A sound counts as missing when the step has none or the layout no longer gives it a
            // number.
            var missing = step.Sound is null || layout.NumberOf(step.Sound) is null;
            // Shows the sound's current number, else the number it first had, else the dangling
            // number the step was read with.
            var number = step.Sound is { } s ? layout.NumberOf(s) ?? s.OriginalNumber : step.DanglingNumber;
            // Sound number 7 named Bark gives "007 Bark", or "007 Bark (removed)" when it no
            // longer has a number.
            var label = step.Sound switch
            {
                not null when !missing => $"{number:D3} {step.Sound.Name}",
                not null => $"{number:D3} {step.Sound.Name} (removed)",
                _ => $"{number:D3} (no sound with that number)",
            };

            // Lengths are only read for sounds still on the device; a missing one shows no time.
            var length = step.Sound is { } played && !missing ? LengthOf(played) : null;
            // A count above 1 is appended, and with a known length the time for each play and for
            // all plays follows.
            if (step.Times > 1) label += $"  ×{step.Times}";
            if (length is { } each)
            {
                label += step.Times > 1
                    ? $"  ·  {Core.Audio.SoundLength.Format(each)} each, {Core.Audio.SoundLength.Format(each * step.Times)} in all"
                    : $"  ·  {Core.Audio.SoundLength.Format(each)}";
            }

            // Sound steps are never treated as endings, whatever their spec says.
            return new StepRowViewModel(index, spec?.Name ?? step.Command, label,
                isEnding: false, afterEnding, missing, problem);
        }

        // Non-sound rows can't be missing a sound, so that flag is always false.
        return new StepRowViewModel(index, spec?.Name ?? step.Command, DescribeValues(spec, step),
            isEnding, afterEnding, false, problem);
    }

    /// <summary>Each value by its label, where the command gives it one, instead of a bare number.</summary>
    private static string DescribeValues(Core.FoxCast.FoxCastCommandSpec? spec, LayoutStep step)
    {
        // Unknown commands show their arguments as written, or nothing.
        if (spec is null) return step.Argument ?? "";
        // An ending takes no values, so its description stands in.
        if (spec.IsEnding) return spec.Description;

        var parts = new List<string>();
        // Values split on spaces with empty entries dropped, so extra spaces between them don't
        // count.
        var values = step.Argument?.Split(' ', System.StringSplitOptions.RemoveEmptyEntries) ?? [];
        for (var i = 0; i < values.Length; i++)
        {
            // Values past the spec's argument list have no argument and are shown as written.
            var arg = i < spec.Args.Count ? spec.Args[i] : null;
            // For "2 15" where the first argument labels 2 and the second has no label for 15,
            // this gives the label of 2, then the second argument's name followed by 15; a value
            // that isn't a number is kept as is.
            parts.Add(arg is not null && int.TryParse(values[i], out var value)
                ? arg.LabelFor(value) ?? $"{arg.Name} {value}"
                : values[i]);
        }
        // Parts are joined with a comma and space.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The generated commands don't observe the properties their CanExecute methods read, so each
    /// place that changes those inputs ends by calling this.
    /// </summary>
    private void UpdateCommandStates()
    {
        NewSequenceCommand.NotifyCanExecuteChanged();
        RenameSequenceCommand.NotifyCanExecuteChanged();
        RemoveSequenceCommand.NotifyCanExecuteChanged();
        MoveSequenceUpCommand.NotifyCanExecuteChanged();
        MoveSequenceDownCommand.NotifyCanExecuteChanged();
        AddCommandCommand.NotifyCanExecuteChanged();
        EditStepCommand.NotifyCanExecuteChanged();
        RemoveStepCommand.NotifyCanExecuteChanged();
        MoveStepUpCommand.NotifyCanExecuteChanged();
        MoveStepDownCommand.NotifyCanExecuteChanged();
        TrimIgnoredLinesCommand.NotifyCanExecuteChanged();
        CloseSequenceGapsCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        DiscardChangesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Applies one edit to the layout. The edit returns why it was refused, or null;
    /// a refusal is shown and nothing is reloaded.
    /// </summary>
    private async Task<bool> EditAsync(Func<DeviceLayout, string?> edit, int? selectSlot = null, int? selectStep = null)
    {
        // Without a layout the edit is dropped and reported as not done.
        if (Layout is not { } layout) return false;

        // The edit runs on the session's layout in place; a non-null result means it refused, and
        // the alert is shown without telling the session or reloading.
        if (edit(layout) is { } reason)
        {
            await _dialogs.ShowAlertAsync("Can't do that", reason);
            return false;
        }

        // Tells the other screens first; the Edited handler skips this instance, so the Refresh
        // below is the only reload here.
        _session.NotifyEdited(this);
        // Passes the wanted selection through; null arguments keep the current one.
        Refresh(selectSlot, selectStep);
        return true;
    }

    // --- Sequence commands -----------------------------------------------

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task NewSequenceAsync()
    {
        // Also guards the command against running after the layout went away.
        if (Layout is not { } layout) return;

        // A selected empty slot is filled first; otherwise the first free one.
        var slot = SelectedSequence is { IsEmpty: true, IsBlocked: false } row ? row.Slot : layout.FirstEmptySequenceSlot();
        // A null slot means every slot is taken or blocked.
        if (slot is null)
        {
            await _dialogs.ShowAlertAsync("No free slot", $"All {layout.Sequences.Count} sequence slots are in use. Remove one to make room.");
            return;
        }

        // The model's name limit goes to the dialog both as the maximum length and into the
        // validator.
        var max = layout.Profile.MaxFoxCastNameLength;
        var name = await _dialogs.ShowTextInputAsync("New sequence",
            $"Name for S{slot:D2}, up to {max} characters. It starts blank; add a volume first, then the rest.",
            "Create", null, max, text => Core.Naming.NameRules.ValidateTypedName(text, max), null);
        if (name is not null)
        {
            // Selects the new slot afterwards; no step is selected because a slot was passed.
            await EditAsync(l => l.NewSequence(slot.Value, name), slot);
        }
    }

    [RelayCommand(CanExecute = nameof(HasEditableSelection))]
    private async Task RenameSequenceAsync()
    {
        // Only a sequence in use can be renamed.
        if (Layout is not { } layout || SelectedSequence is not { IsInUse: true } row) return;

        var current = layout.Sequences[row.Slot].Name;
        var max = layout.Profile.MaxFoxCastNameLength;
        var name = await _dialogs.ShowTextInputAsync("Rename sequence",
            $"New name for S{row.Slot:D2}. The slot number stays the same.",
            "Rename", current, max,
            text => text == current ? null : Core.Naming.NameRules.ValidateTypedName(text, max), null);
        if (name is not null && name != current)
        {
            await EditAsync(l => l.RenameSequence(row.Slot, name), row.Slot);
        }
    }

    [RelayCommand(CanExecute = nameof(HasEditableSelection))]
    private async Task RemoveSequenceAsync()
    {
        if (SelectedSequence is not { IsInUse: true } row || Layout is not { } layout) return;

        // The confirm shows the name the file has on the device.
        var fileName = layout.FileNameOf(row.Slot);
        if (!await _dialogs.ShowConfirmAsync("Delete sequence",
                $"Delete \"{fileName}\"? The file is removed from the device when you Save.", "Delete", true))
        {
            return;
        }

        // Removal is only staged in the layout; the slot stays selected and becomes an empty row.
        await EditAsync(l => l.RemoveSequence(row.Slot), row.Slot);
    }

    [RelayCommand(CanExecute = nameof(HasEditableSelection))] private Task MoveSequenceUpAsync() => MoveSequenceAsync(-1);
    [RelayCommand(CanExecute = nameof(HasEditableSelection))] private Task MoveSequenceDownAsync() => MoveSequenceAsync(1);
    /// <summary>
    /// The target selection is the neighbouring slot; if the edit refuses nothing is reloaded and
    /// the selection stays, and moving slot 0 up gives -1, which Refresh turns into no selection.
    /// </summary>
    private Task MoveSequenceAsync(int delta)
    {
        if (SelectedSequence is not { IsInUse: true } row) return Task.CompletedTask;
        return EditAsync(l => delta < 0 ? l.MoveSequenceUp(row.Slot) : l.MoveSequenceDown(row.Slot),
            row.Slot + delta);
    }

    /// <summary>
    /// Shared by every command that needs an editable sequence in use.
    /// </summary>
    private bool HasEditableSelection() => CanEdit && SelectedSequence is { IsInUse: true };

    [RelayCommand(CanExecute = nameof(CanCloseSequenceGaps))]
    private async Task CloseSequenceGapsAsync()
    {
        if (Layout is not { } layout) return;

        // Counted before closing, so the confirm can say how many sequences get a new number.
        var moved = layout.SequencesMovedByClosingGaps;
        if (!await _dialogs.ShowConfirmAsync("Close gaps",
                $"Slide the sequences down to fill the empty numbers ({FoxCastNotes.DescribeSlots(layout.SequenceGaps)})? " +
                $"{moved} sequence{(moved == 1 ? "" : "s")} will get a new number. " +
                "Their order stays the same, so a jukebox still plays them in the same order. " +
                "Nothing is written until you Save.",
                "Close gaps", false))
        {
            return;
        }

        // Keep the selected sequence selected at its new number.
        var selected = SelectedSequence is { IsInUse: true } row ? layout.Sequences[row.Slot] : null;
        // Called directly rather than through EditAsync because it has no refusal to show.
        layout.CloseSequenceGaps();
        _session.NotifyEdited(this);

        // The new slot is found by looking the same sequence up in the changed list; -1 means it
        // wasn't selected or wasn't found, and Refresh then selects nothing.
        var newSlot = selected is null ? -1 : layout.Sequences.ToList().IndexOf(selected);
        Refresh(newSlot < 0 ? null : newSlot);
    }

    /// <summary>
    /// Enabled only while a gap message is showing, which happens only on models that need
    /// contiguous numbering.
    /// </summary>
    private bool CanCloseSequenceGaps() => CanEdit && HasSequenceGap;

    // --- Palette commands ------------------------------------------------

    /// <summary>
    /// Add a command to the selected sequence, after the selected step or at the end.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddCommand))]
    private async Task AddCommandAsync(PaletteItemViewModel? item)
    {
        // The palette item comes as the command parameter; null or no sequence in use does
        // nothing.
        if (item is null || Layout is not { } layout || SelectedSequence is not { IsInUse: true } row) return;

        var slot = row.Slot;
        var current = layout.Sequences[slot];
        var spec = item.Spec;

        // An ending replaces the sequence's current ending instead of being inserted.
        if (spec.IsEnding)
        {
            // Select the ending step once it is set.
            var tail = current.Steps.FindIndex(st => !st.IsSoundStep && layout.Profile.FoxCastCommands.IsEnding(st.Command));
            // Selects the current ending's index if there is one, else Steps.Count, which
            // RebuildSteps clamps to the last row.
            await EditAsync(l => l.SetEnding(slot, spec.Letter), slot, tail >= 0 ? tail : current.Steps.Count);
            return;
        }

        // Null means the user cancelled one of the value prompts.
        var step = await PromptStepAsync(layout, spec, null);
        if (step is null) return;

        // Uses AddStep directly instead of EditAsync to learn the index the step went to; a
        // refusal is handled the same way, with no notice and no reload.
        if (layout.AddStep(slot, step, SelectedInsertIndex, out var inserted) is { } reason)
        {
            await _dialogs.ShowAlertAsync("Can't do that", reason);
            return;
        }

        _session.NotifyEdited(this);
        // Selects the inserted step so the next add goes right after it.
        Refresh(selectSlot: slot, selectStep: inserted);
    }

    /// <summary>
    /// IsEnabled was set for the current selection when the palette was built, so a stale item
    /// can't be added.
    /// </summary>
    private bool CanAddCommand(PaletteItemViewModel? item) =>
        CanEdit && item?.IsEnabled == true && SelectedSequence is { IsInUse: true };

    // --- Step commands ---------------------------------------------------

    [RelayCommand(CanExecute = nameof(HasSelectedStep))]
    private async Task EditStepAsync()
    {
        // Needs a sequence in use and a selected step; otherwise nothing happens.
        if (Layout is not { } layout || SelectedSequence is not { IsInUse: true } row || SelectedStep is not { } stepRow) return;

        var slot = row.Slot;
        var index = stepRow.Index;
        // The row's index points into the layout's step list, which rows are built from in order.
        var step = layout.Sequences[slot].Steps[index];
        var commands = layout.Profile.FoxCastCommands;
        var spec = commands.Find(step.Command);

        // An unknown command has no argument specs to prompt with, so only removal is offered.
        if (spec is null)
        {
            await _dialogs.ShowAlertAsync("Can't edit this line", $"\"{step.Command}\" isn't a command this model understands. Remove the step instead.");
            return;
        }

        // An ending is swapped for another ending, picked from a list.
        if (spec.IsEnding)
        {
            // Offers every ending of the model, in the profile's order.
            var endings = commands.Commands.Where(c => c.IsEnding).ToList();
            // Each entry drops as many leading characters of the description as "End: " has; the
            // current ending is preselected by letter, ignoring case.
            var chosen = await _dialogs.ShowChoiceAsync("Ending", "How should this sequence finish?",
                endings.Select(c => $"{c.Name}: {c.Description["End: ".Length..]}").ToList(),
                "Save",
                endings.FindIndex(c => string.Equals(c.Letter, step.Command, System.StringComparison.OrdinalIgnoreCase)),
                false);
            // Cancelling leaves the step as it was.
            if (chosen is not { } i) return;
            var replacement = LayoutStep.Of(endings[i].Letter);

            // The step keeps its index, so the same row stays selected.
            await EditAsync(l => l.ReplaceStep(slot, index, replacement), slot, index);
            return;
        }

        // Prompts prefilled with the step's current values; null means cancelled.
        var changed = await PromptStepAsync(layout, spec, step);
        if (changed is not null)
        {
            await EditAsync(l => l.ReplaceStep(slot, index, changed), slot, index);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedStep))]
    private Task RemoveStepAsync()
    {
        if (SelectedSequence is not { IsInUse: true } row || SelectedStep is not { } step) return Task.CompletedTask;
        // Keeps the removed index selected, which RebuildSteps clamps, so the next step or the new
        // last one gets selected.
        return EditAsync(l => l.RemoveStep(row.Slot, step.Index), row.Slot, step.Index);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedStep))] private Task MoveStepUpAsync() => MoveStepAsync(-1);
    [RelayCommand(CanExecute = nameof(HasSelectedStep))] private Task MoveStepDownAsync() => MoveStepAsync(1);
    /// <summary>
    /// Selection follows the moved step; RebuildSteps clamps an index that falls off either end.
    /// </summary>
    private Task MoveStepAsync(int delta)
    {
        if (SelectedSequence is not { IsInUse: true } row || SelectedStep is not { } step) return Task.CompletedTask;
        return EditAsync(l => delta < 0 ? l.MoveStepUp(row.Slot, step.Index) : l.MoveStepDown(row.Slot, step.Index),
            row.Slot, step.Index + delta);
    }

    /// <summary>
    /// Shared by the step commands; a step row must be selected in a sequence that is in use.
    /// </summary>
    private bool HasSelectedStep() => CanEdit && SelectedSequence is { IsInUse: true } && SelectedStep is not null;

    [RelayCommand(CanExecute = nameof(HasEditableSelection))]
    private Task TrimIgnoredLinesAsync()
    {
        if (SelectedSequence is not { IsInUse: true } row) return Task.CompletedTask;
        // Drops the steps after the ending and keeps the slot selected.
        return EditAsync(l => l.TrimAfterEnding(row.Slot), row.Slot);
    }

    // --- Prompts ---------------------------------------------------------

    /// <summary>Asks for a command's values; null if the user backs out.</summary>
    private async Task<LayoutStep?> PromptStepAsync(DeviceLayout layout, Core.FoxCast.FoxCastCommandSpec spec, LayoutStep? existing)
    {
        // The sound command gets its own picker rather than number prompts.
        if (string.Equals(spec.Letter, FoxCastLine.SoundCommand, System.StringComparison.OrdinalIgnoreCase))
        {
            return await PromptSoundStepAsync(layout, spec, existing);
        }

        // Existing values are matched to arguments by position.
        var current = existing?.Argument?.Split(' ', System.StringSplitOptions.RemoveEmptyEntries) ?? [];
        var values = new List<int>();
        for (var i = 0; i < spec.Args.Count; i++)
        {
            // Optional arguments are never asked for, and no value for them is passed to
            // LayoutStep.Of.
            if (spec.Args[i].Optional) continue;

            // Only a value at the same position that parses as a number is offered as the current
            // one.
            int? was = i < current.Length && int.TryParse(current[i], out var parsed) ? parsed : null;
            // Cancelling any one value abandons the whole step.
            if (await PromptValueAsync(spec, spec.Args[i], was, existing is not null) is not { } value) return null;
            values.Add(value);
        }
        return LayoutStep.Of(spec.Letter, values.ToArray());
    }

    /// <summary>One value: picked from its labels if it has them, typed in otherwise.</summary>
    private async Task<int?> PromptValueAsync(Core.FoxCast.FoxCastCommandSpec spec, Core.FoxCast.FoxCastArgSpec arg, int? current, bool isEdit)
    {
        // The button reads Save when changing a step and Add when creating one.
        var confirm = isEdit ? "Save" : "Add";

        // A labelled argument is chosen from a list covering every value from Min to Max.
        if (arg.Labels is not null)
        {
            // With Min 1 and Max 4 there are four choices; a value without a label shows as its
            // number.
            var choices = Enumerable.Range(arg.Min, arg.Max - arg.Min + 1)
                .Select(v => arg.LabelFor(v) ?? v.ToString())
                .ToList();
            // Current value 3 with Min 1 preselects choice index 2.
            var picked = await _dialogs.ShowChoiceAsync(spec.Name, spec.Description, choices, confirm,
                current is { } c ? c - arg.Min : null, false);
            // Maps the chosen index back: index 1 with Min 1 gives value 2.
            return picked is { } p ? arg.Min + p : null;
        }

        // The input length is the number of digits in Max, so Max 255 allows three characters.
        var text = await _dialogs.ShowTextInputAsync(spec.Name,
            $"{spec.Description}\n{arg.Name}: a whole number from {arg.Min} to {arg.Max}.",
            confirm, current?.ToString(), arg.Max.ToString().Length,
            value =>
            {
                // The validator keeps the dialog open until the text is a number within Min to
                // Max.
                if (!int.TryParse(value, out var n)) return "Enter a whole number.";
                return n >= arg.Min && n <= arg.Max ? null : $"Enter a number from {arg.Min} to {arg.Max}.";
            },
            "Number");
        // Null when the dialog is cancelled.
        return text is not null && int.TryParse(text, out var number) ? number : null;
    }

    /// <summary>The sound to play, and how many times in a row where the command takes that.</summary>
    private async Task<LayoutStep?> PromptSoundStepAsync(DeviceLayout layout, Core.FoxCast.FoxCastCommandSpec spec, LayoutStep? existing)
    {
        // A sound's number is its slot index; empty slots are skipped.
        var sounds = new List<(int Number, LayoutSound Sound)>();
        for (var number = 0; number < layout.Slots.Count; number++)
        {
            if (layout.Slots[number] is { } sound) sounds.Add((number, sound));
        }

        // Without any sound there is nothing to choose, so the prompt stops here.
        if (sounds.Count == 0)
        {
            await _dialogs.ShowAlertAsync("No sounds", "There are no sounds on the device to play yet. Add some on the Sounds screen first.");
            return null;
        }

        // Reading the lengths opens the files, so it stays off the UI thread.
        var lengths = await Task.Run(() => sounds.Select(s => LengthOf(s.Sound)).ToList());

        // On an edit the step's current sound is preselected, matched by reference.
        var current = existing?.Sound;
        var selected = current is not null ? sounds.FindIndex(s => ReferenceEquals(s.Sound, current)) : -1;
        // The button reads Next when a count prompt follows, otherwise Add or Save.
        var picked = await _dialogs.ShowChoiceAsync(spec.Name,
            "Choose the sound to play. The length of each sound is shown after its name.",
            sounds.Select((s, i) => lengths[i] is { } length
                ? $"{s.Number:D3}  {s.Sound.Name}  ·  {Core.Audio.SoundLength.Format(length)}"
                : $"{s.Number:D3}  {s.Sound.Name}").ToList(),
            spec.Args.Count > 1 ? "Next" : existing is null ? "Add" : "Save",
            selected < 0 ? null : selected, true);
        // Cancelling the sound choice abandons the step.
        if (picked is not { } index) return null;

        // One play when the command takes no count.
        var times = 1;
        if (spec.Args.Count > 1)
        {
            // The second argument is the count.
            var arg = spec.Args[1];
            // Prefilled with the step's current count, or the argument's default for a new step.
            var text = await _dialogs.ShowTextInputAsync(spec.Name,
                $"{sounds[index].Sound.Name}\n{arg.Name} in a row: a whole number from {arg.Min} to {arg.Max}.",
                existing is null ? "Add" : "Save",
                (existing?.Times ?? arg.Default).ToString(), arg.Max.ToString().Length,
                value =>
                {
                    if (!int.TryParse(value, out var n)) return "Enter a whole number.";
                    return n >= arg.Min && n <= arg.Max ? null : $"Enter a number from {arg.Min} to {arg.Max}.";
                },
                "Number");
            // Cancelling or unparsable text abandons the step.
            if (text is null || !int.TryParse(text, out times)) return null;
        }

        // The step holds the sound itself rather than its number.
        return LayoutStep.Play(sounds[index].Sound, times);
    }
}
