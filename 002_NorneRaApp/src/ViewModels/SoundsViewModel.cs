/*
 * Shows a connected device's sound slots and category tree, and turns toolbar commands,
 * drag-and-drop and source-folder picks into edits on the layout held by the shared session. The
 * session owns the scan snapshot, the editable layout and the save state; `_snapshot` and
 * `_layout` read them on each access, and `SyncFromSession` copies the session's flags onto
 * bindable properties whenever the session reports a change. Most edits go through `EditAsync` or
 * `ApplyEdit`, which call a layout method, tell the session this view model made the edit, and
 * then have `Refresh` rebuild rows, tree, counters and issues while keeping the selection. Many
 * commands depend on selection and layout state that raise no notifications, so
 * `UpdateCommandStates` re-evaluates them after loads, selection changes and refreshes. Layout
 * edits reach the device only through Save; the radio channel is written at once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneRa.App.Services;
using NorneRa.Core.AutoSort;
using NorneRa.App.Utils;
using NorneRa.Core.Devices;
using NorneRa.Core.Editing;
using NorneRa.Core.Naming;
using NorneRa.Core.Presentation;
using NorneRa.Core.Printing;
using NorneRa.Core.Scanning;
using NorneRa.Core.Sounds;
using NorneRa.Core.Settings;
using SlotRow = NorneRa.Core.Presentation.SlotRow;

namespace NorneRa.App.ViewModels;

/// <summary>
/// The Sounds screen: shows what's on the connected device in two views — the Sound List
/// (every slot in order, as the remote shows it) and Categories (what appears in the
/// remote's category view) — and lays out sound files into either, inserting at a chosen
/// slot or adding to a category.
/// </summary>
public partial class SoundsViewModel : ViewModelBase
{
    /// <summary>
    /// The shared editing session: the source of the snapshot, the layout, the save state and the
    /// change events this view model subscribes to in the constructor.
    /// </summary>
    private readonly IDeviceSession _session;
    /// <summary>
    /// Its `CurrentDevice` supplies the profile for listing source files, the free and total bytes,
    /// the root path for the channel file and the unit id for labels. When it is null, `Refresh`
    /// returns early and the source panel stays empty.
    /// </summary>
    private readonly IDeviceDetectionService _deviceDetectionService;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional; when it is null, printing shows a "not available" message instead of printing.
    /// </summary>
    private readonly ILabelPrintService? _labelPrinter;
    /// <summary>
    /// Optional; when it is null, `CanAutoSort` is false and `AutoSortAsync` returns at once.
    /// </summary>
    private readonly ISoundLibraryService? _soundLibrary;
    /// <summary>
    /// The fallback folder that `EnsureSourceFolder` uses when no folder has been chosen.
    /// </summary>
    private readonly string _defaultSourceFolder;

    // ---- Device scan state (the session owns it) ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMissingCategoriesNote))]
    private bool _isDeviceConnected;
    /// <summary>
    /// Mirrored from the session by `SyncFromSession`; while it is true, Rescan, Save and Discard
    /// are disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RescanCommand), nameof(SaveCommand), nameof(DiscardChangesCommand))]
    private bool _isScanning;
    [ObservableProperty] private string? _scanError;
    [ObservableProperty] private string _deviceSummary = "";

    /// <summary>
    /// Read through to the session on every access rather than cached, so it always reflects the
    /// latest scan and may be null.
    /// </summary>
    private DeviceSnapshot? _snapshot => _session.Snapshot;

    /// <summary>Why editing isn't allowed (a failed scan or the device itself is broken), or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditBlocked))]
    private string? _editBlockedReason;
    public bool IsEditBlocked => EditBlockedReason is not null;

    // ---- Editing session ----

    private DeviceLayout? _layout => _session.Layout;

    /// <summary>
    /// Copied from the session in `SyncFromSession` and from the layout's own flag in `Refresh`;
    /// Save and Discard are available only while it is true.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardChangesCommand))]
    private bool _isDirty;

    /// <summary>True while the pending changes are being written; blocks editing, Rescan, Save and Discard.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyCanExecuteChangedFor(nameof(RescanCommand), nameof(SaveCommand), nameof(DiscardChangesCommand))]
    private bool _isSaving;

    /// <summary>
    /// Both progress values are copied from the session in `SyncFromSession`, so progress updates
    /// arrive through the session's `StateChanged` event.
    /// </summary>
    [ObservableProperty] private double _saveProgressPercent;
    [ObservableProperty] private string _saveProgressText = "";

    /// <summary>
    /// The dismiss command below goes to the session instead of setting this value, so the message
    /// changes only when `SyncFromSession` copies it back.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLastSaveMessage))]
    private string? _lastSaveMessage;
    public bool HasLastSaveMessage => LastSaveMessage is not null;

    [RelayCommand]
    private void DismissLastSaveMessage() => _session.DismissLastSaveMessage();

    // ---- Source folder ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourcePanelToggleHint))]
    private bool _isSourcePanelVisible;

    [RelayCommand]
    private void ToggleSourcePanel() => IsSourcePanelVisible = !IsSourcePanelVisible;

    /// <summary>Toggle button hint: show (collapsed) or hide (expanded).</summary>
    public string SourcePanelToggleHint => IsSourcePanelVisible ? "Hide source panel" : "Show source panel";

    /// <summary>
    /// Chooses between the two source tabs: folder files (false) or sounds already on the device
    /// (true). The insert button's text and its availability both depend on it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShowingSourceFolderTab), nameof(InsertButtonText))]
    [NotifyCanExecuteChangedFor(nameof(InsertCommand))]
    private bool _isShowingDeviceSoundsTab;

    public bool IsShowingSourceFolderTab => !IsShowingDeviceSoundsTab;

    [RelayCommand]
    private void ShowSourceFolderTab() => IsShowingDeviceSoundsTab = false;

    [RelayCommand]
    private void ShowDeviceSoundsTab() => IsShowingDeviceSoundsTab = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceFolderButtonText))]
    private string? _sourceFolderPath;

    [ObservableProperty]
    private string? _sourceFolderError;

    public string SourceFolderButtonText => SourceFolderPath ?? "Choose a folder…";

    /// <summary>True when the source panel has rows to show (drives empty state text).</summary>
    public bool HasSourceFiles => SourceFiles.Count > 0;

    /// <summary>Shown when the source panel has no rows yet.</summary>
    public string SourceEmptyText =>
        SourceFolderPath is null
            ? "Choose a folder of sounds to add to the device."
            : _allSourceFiles.Count == 0
                ? "No sound files in this folder."
                : "No files match your search.";

    /// <summary>
    /// Every file listed from the source folder before the search filter is applied. `SourceFiles`
    /// is the filtered view, and `SourceEmptyText` checks this list to tell an empty folder from a
    /// search with no hits.
    /// </summary>
    private IReadOnlyList<SourceFileItemViewModel> _allSourceFiles = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSourceFiles), nameof(SourceEmptyText))]
    private IReadOnlyList<SourceFileItemViewModel> _sourceFiles = [];

    [ObservableProperty]
    private string _sourceSearchText = "";

    [ObservableProperty]
    private int _filesUsed;

    /// <summary>
    /// Starts at 1; `Refresh` replaces it with the profile's slot count, and `CategoriesMax`
    /// likewise with the profile's category limit.
    /// </summary>
    [ObservableProperty]
    private int _filesMax = 1;

    [ObservableProperty]
    private string _filesUsageText = "";

    [ObservableProperty]
    private int _categoriesUsed;

    [ObservableProperty]
    private int _categoriesMax = 1;

    [ObservableProperty]
    private string _categoriesUsageText = "";

    [ObservableProperty]
    private string _freeSpaceText = "";

    /// <summary>
    /// The share of device storage in use, from 0 to 100, computed in `Refresh`. It is 0 when the
    /// device reports no total.
    /// </summary>
    [ObservableProperty]
    private double _storageUsedPercent;

    /// <summary>The slot table for the main panel (sound-list mode).</summary>
    [ObservableProperty]
    private IReadOnlyList<SlotRowViewModel> _slotRows = [];

    /// <summary>Filled slots only — used for drag-drop source on the device tab.</summary>
    [ObservableProperty]
    private IReadOnlyList<SlotRowViewModel> _deviceSounds = [];

    /// <summary>
    /// Starts in Categories; `OnLoaded` switches to the Sound List for devices without categories.
    /// Most toolbar commands act on the slot selection in one mode and on the category selection in
    /// the other.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSoundListMode), nameof(IsCategoriesMode),
        nameof(MainPanelSubtitle), nameof(InsertButtonText))]
    [NotifyCanExecuteChangedFor(nameof(InsertCommand))]
    private SoundsViewMode _viewMode = SoundsViewMode.Categories;

    /// <summary>
    /// The attribute above refreshes only `InsertCommand`, so every other command and the computed
    /// texts are re-evaluated here when the mode changes.
    /// </summary>
    partial void OnViewModeChanged(SoundsViewMode value) => UpdateCommandStates();

    [ObservableProperty]
    private SlotRowViewModel? _selectedSlot;

    /// <summary>
    /// A selection change raises no command notifications by itself, so every command's
    /// `CanExecute` is re-evaluated.
    /// </summary>
    partial void OnSelectedSlotChanged(SlotRowViewModel? value) => OnInsertTargetChanged();

    /// <summary>
    /// Set from the device profile in `OnLoaded`. When it is false, the free-space bar takes over
    /// the categories bar's column.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMissingCategoriesNote), nameof(FreeSpaceColumn), nameof(FreeSpaceColumnSpan))]
    [NotifyCanExecuteChangedFor(nameof(ShowCategoriesCommand))]
    private bool _supportsCategories = true;

    [ObservableProperty]
    private IReadOnlyList<CategoryNodeViewModel> _categoryNodes = [];

    /// <summary>
    /// True when `CategoryTree.Build` returned a tree, as set in `Refresh`. False hides the tree
    /// and, on a device with categories, shows the missing-file note.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowMissingCategoriesNote), nameof(ShowCategoryTree))]
    private bool _hasCategoriesFile;

    [ObservableProperty]
    private string _categoriesFileName = "categories.txt";

    /// <summary>Playable-format chips shown under the source folder (taken from the device profile).</summary>
    [ObservableProperty]
    private IReadOnlyList<FormatToken> _playableFormats = [];

    /// <summary>
    /// The current tree selection: either a category alone, or an entry together with its parent
    /// category (`SelectEntry` sets both). The node and entry objects carry their own `IsSelected`;
    /// these fields let the previous highlight be cleared.
    /// </summary>
    private CategoryNodeViewModel? _selectedCategory;
    private CategoryEntryViewModel? _selectedEntry;

    /// <summary>
    /// Rebuilt by `RebuildIssues`, highest severity first.
    /// </summary>
    public ObservableCollection<IssueItem> Issues { get; } = new();

    [ObservableProperty]
    private string _issuesSummary = "";

    /// <summary>
    /// True only when there is an editable layout and at least one numbering gap; it gates the
    /// Close gaps command.
    /// </summary>
    [ObservableProperty]
    private bool _hasClosableGaps;

    [ObservableProperty]
    private bool _hasIssues;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IssuesToggleText))]
    private bool _isIssueListExpanded;

    /// <summary>
    /// Held true for the whole Auto Sort run, dialogs included, so the command can't start a second
    /// run meanwhile.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AutoSortCommand))]
    private bool _isAutoSorting;
    /// <summary>
    /// The channel read from the unit's settings file. It is null when the profile has no radio
    /// channel, the file holds no channel, or no device is connected.
    /// </summary>
    private int? _radioChannel;

    public SoundsViewModel(
        IDeviceSession session,
        IDeviceDetectionService deviceDetectionService,
        IDialogService dialogs,
        string? defaultSourceFolder = null,
        ILabelPrintService? labelPrinter = null,
        ISoundLibraryService? soundLibrary = null)
    {
        _labelPrinter = labelPrinter;
        _soundLibrary = soundLibrary;

        // The caller's folder takes precedence; otherwise the platform default from `UserFolders`
        // is used.
        _defaultSourceFolder = defaultSourceFolder ?? UserFolders.DefaultSourceFolder;

        // The source panel starts on this folder, but its files are listed only once a device
        // loads, when `OnLoaded` calls `LoadSourceFolder`.
        SourceFolderPath = _defaultSourceFolder;
        _session = session;
        _deviceDetectionService = deviceDetectionService;
        _dialogs = dialogs;

        // Session events drive the whole screen: a finished load fills everything, clearing
        // returns to the welcome state, state changes copy flags, and edits refresh.
        _session.Loaded += (_, _) => OnLoaded();
        _session.Cleared += (_, _) => Clear();
        _session.StateChanged += (_, _) => SyncFromSession();
        _session.Edited += source =>
        {
            // Edits made here have already refreshed inside `EditAsync` or `ApplyEdit` with a
            // chosen selection, so only other sources trigger this refresh.
            if (source != this)
                Refresh(); // keep the selection if the edit came from somewhere else
        };
    }

    /// <summary>
    /// Copies the session's flags onto observable properties so that bindings and the `CanExecute`
    /// attributes fire; the generated setters notify only when a value actually changes.
    /// </summary>
    private void SyncFromSession()
    {
        IsDeviceConnected = _session.IsDeviceConnected;
        IsScanning = _session.IsScanning;
        ScanError = _session.ScanError;
        EditBlockedReason = _session.EditBlockedReason;
        IsSaving = _session.IsSaving;
        SaveProgressPercent = _session.SaveProgressPercent;
        SaveProgressText = _session.SaveProgressText;
        LastSaveMessage = _session.LastSaveMessage;
        IsDirty = _session.IsDirty;
        // Some commands depend on more than these properties, so all commands are re-evaluated as
        // well.
        UpdateCommandStates();
    }

    /// <summary>
    /// Depends on the session's layout, which raises no notification here, so `Refresh` announces
    /// `CanEdit` explicitly.
    /// </summary>
    public bool CanEdit => _layout is not null && !IsSaving;

    /// <summary>
    /// Snapshots of the view's multi-selection. The setters below copy them with `ToList`, so later
    /// changes to the view's collection don't alter them.
    /// </summary>
    private IReadOnlyList<SourceFileItemViewModel> _selectedSourceFiles = [];

    private IReadOnlyList<SlotRowViewModel> _selectedDeviceSounds = [];

    /// <summary>Pick a source folder and rescan it.</summary>
    [RelayCommand]
    private async Task BrowseSourceFolderAsync()
    {
        // The picker opens at the current folder; a cancelled pick (null) leaves the folder and
        // the listing unchanged.
        var picked = await _dialogs.PickFolderAsync("Choose a folder of sounds", SourceFolderPath);
        if (picked is null) return;
        SourceFolderPath = picked;
        LoadSourceFolder();
    }

    /// <summary>
    /// The source folder: the user's choice, or (creating it) the platform default on first
    /// use — so a Sound Store download always has somewhere to go.
    /// </summary>
    public string EnsureSourceFolder()
    {
        // Falls back to the default folder when none is set; `CreateDirectory` does nothing if the
        // folder already exists.
        var folder = SourceFolderPath ?? _defaultSourceFolder;
        Directory.CreateDirectory(folder);
        SourceFolderPath = folder; // remembered, so the source panel shows where the download went
        return folder;
    }

    public void SetSelectedSourceFiles(IEnumerable<SourceFileItemViewModel> files)
    {
        _selectedSourceFiles = files.ToList();
        OnInsertTargetChanged();
    }

    public void SetSelectedDeviceSounds(IEnumerable<SlotRowViewModel> sounds)
    {
        _selectedDeviceSounds = sounds.ToList();
        OnInsertTargetChanged();
    }

    /// <summary>Rescans the folder shown in the source panel.</summary>
    public void RefreshSourceFolder() => LoadSourceFolder();

    private void LoadSourceFolder()
    {
        // Clears the previous listing and error first, so a skipped or failed listing shows an
        // empty panel rather than stale files.
        SourceFolderError = null;
        _allSourceFiles = [];

        // `ListFolder` needs the device profile, so without a folder or a connected device the
        // panel stays empty.
        if (SourceFolderPath is not { } folder || _deviceDetectionService.CurrentDevice is not { } device)
        {
            ApplySourceFilter();
            return;
        }

        try
        {
            // Makes sure the folder exists before it is listed, so a folder that is absent is
            // created and listed as empty.
            Directory.CreateDirectory(folder);
            _allSourceFiles = SourceImport.ListFolder(device.Profile, folder)
                .Select(f => new SourceFileItemViewModel(f))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures are caught and shown here; the file list stays
            // empty, and any other exception propagates.
            SourceFolderError = $"Couldn't read the folder: {ex.Message}";
        }

        // Runs in every outcome, so `SourceFiles` always reflects `_allSourceFiles`.
        ApplySourceFilter();
    }

    private void ApplySourceFilter()
    {
        // The search text is trimmed and matched as a case-insensitive substring of the file name:
        // " dog " matches "BigDog.wav". An empty search reuses the full list itself.
        var search = SourceSearchText.Trim();
        SourceFiles = search.Length == 0
            ? _allSourceFiles
            : _allSourceFiles.Where(f => f.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Refilters on every change to the search text without reading the folder again.
    /// </summary>
    partial void OnSourceSearchTextChanged(string value) => ApplySourceFilter();

    /// <summary>
    /// Playable-chip labels for the source folder header: the device's playable extensions
    /// in a fixed preferred order, with dividers between them.
    /// </summary>
    private static IReadOnlyList<FormatToken> ToFormatTokens(IEnumerable<string> extensions)
    {
        // Known labels sort by their position in this array. Unknown labels get
        // `preferred.Length`, so they sort after the known ones and keep their incoming order,
        // because `OrderBy` is stable. Example: .mp3, .ogg, .wav become WAV, MP3, OGG.
        string[] preferred = ["24B", "16B", "FXP", "WAV", "MP3"];
        var labels = extensions
            .Select(e => e.TrimStart('.').ToUpperInvariant())
            .OrderBy(l => Array.IndexOf(preferred, l) is var i && i >= 0 ? i : preferred.Length)
            .ToList();
        // A divider token (second argument true) goes before every label except the first, so
        // [WAV, MP3] becomes WAV | MP3.
        var tokens = new List<FormatToken>();
        foreach (var label in labels)
        {
            if (tokens.Count > 0)
                tokens.Add(new FormatToken("|", true));
            tokens.Add(new FormatToken(label, false));
        }
        return tokens;
    }

    /// <summary>Grid column of the free-space bar: after the categories bar when the device has categories.</summary>
    public int FreeSpaceColumn => SupportsCategories ? 2 : 1;

    /// <summary>Column span of the free-space bar: two columns without categories, otherwise one.</summary>
    public int FreeSpaceColumnSpan => SupportsCategories ? 1 : 2;

    private bool CanShowCategories() => SupportsCategories;

    public bool IsSoundListMode => ViewMode == SoundsViewMode.SoundList;
    public bool IsCategoriesMode => ViewMode == SoundsViewMode.Categories;

    public string MainPanelSubtitle => IsSoundListMode
        ? "Every slot in number order, as the remote's list view shows it"
        : "Categories and their sounds, as the remote's category view shows it";

    [RelayCommand]
    private void ShowSoundList() => ViewMode = SoundsViewMode.SoundList;

    [RelayCommand(CanExecute = nameof(CanShowCategories))]
    private void ShowCategories() => ViewMode = SoundsViewMode.Categories;

    /// <summary>Shown under the chips when a device with categories has no categories file yet.</summary>
    public bool ShowMissingCategoriesNote => IsDeviceConnected && SupportsCategories && !HasCategoriesFile;

    public bool ShowCategoryTree => HasCategoriesFile;

    public void SelectCategory(CategoryNodeViewModel node) => SetCategorySelection(node, null);

    public void SelectEntry(CategoryEntryViewModel entry) => SetCategorySelection(entry.Parent, entry);

    /// <summary>
    /// Clears `IsSelected` on the previous node and entry. It then marks only the entry if there is
    /// one, otherwise the category, so one row is highlighted while both fields stay set.
    /// </summary>
    private void SetCategorySelection(CategoryNodeViewModel? node, CategoryEntryViewModel? entry)
    {
        if (_selectedCategory is not null) _selectedCategory.IsSelected = false;
        if (_selectedEntry is not null) _selectedEntry.IsSelected = false;
        _selectedCategory = node;
        _selectedEntry = entry;
        if (entry is not null) entry.IsSelected = true;
        else if (node is not null) node.IsSelected = true;
        OnInsertTargetChanged();
    }

    /// <summary>
    /// The category that new files or device sounds go into: the selected category, or the parent
    /// of the selected entry. It is null when nothing is selected or the node has no `Source`.
    /// </summary>
    private LayoutCategory? TargetCategory => _selectedCategory?.Source;

    [RelayCommand]
    private void ExpandAllCategories()
    {
        foreach (var node in CategoryNodes) node.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAllCategories()
    {
        foreach (var node in CategoryNodes) node.IsExpanded = false;
    }

    /// <summary>
    /// Combines the scan's issues (except failed storage checks) with one warning per numbering
    /// gap, sorts them by severity and builds the one-line summary.
    /// </summary>
    private void RebuildIssues()
    {
        var snapshot = _snapshot;
        // Without a snapshot, the previous issues stay on screen.
        if (snapshot is null) return;

        var items = snapshot.Issues.Where(i => i.Code != IssueCode.StorageCheckFailed)
            .Select(i => new IssueItem(i.Severity, i.Message, i.File)).ToList();

        // Gaps are reported only on profiles that disallow them. The edited layout's gaps are
        // preferred, so the list follows unsaved edits; before editing, the gaps come from the
        // scanned sound numbers.
        IReadOnlyList<NumberRange> gaps;
        if (snapshot.Profile.AllowsGaps)
            gaps = Array.Empty<NumberRange>();
        else
            gaps = _layout?.Gaps ?? NumberGaps.Find(snapshot.Sounds.Select(s => s.Number));
        // The text describing what gaps cause is appended to the first gap's warning only, so it
        // appears once however many gaps there are.
        items.AddRange(gaps.Select((g, i) => new IssueItem(
            IssueSeverity.Warning,
            DeviceScanner.DescribeGap(g) + (i == 0 ? DeviceScanner.GapEffect(snapshot.Profile) : ""))));
        // Without a layout nothing can be closed, even when the scan found gaps.
        HasClosableGaps = _layout is not null && gaps.Count > 0;

        Issues.Clear();
        // Highest severity first; `OrderByDescending` is stable, so scan order is kept within each
        // severity.
        foreach (var item in items.OrderByDescending(i => i.Severity))
            Issues.Add(item);

        HasIssues = Issues.Count > 0;
        // One part per severity, highest first, each giving the count followed by `IssueItem`'s
        // word for it, joined by middle dots.
        IssuesSummary = string.Join(" · ",
            from g in items.GroupBy(i => i.Severity)
            orderby g.Key descending
            select $"{g.Count()} {IssueItem.SeverityWord(g.Key, g.Count())}");

        // HasClosableGaps doesn't notify the command itself, so the command is told directly.
        CloseGapsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCloseGaps))]
    private async Task CloseGapsAsync()
    {
        // The count of sounds that would move is read before confirming, so the dialog can say how
        // many sounds get new numbers.
        if (_layout is not { } layout) return;
        var moved = layout.SoundsMovedByClosingGaps;
        if (!await _dialogs.ShowConfirmAsync(
                title: "Close gaps",
                message:
                    $"Slide the sounds down to fill the empty numbers ({NumberGaps.Describe(layout.Gaps)})? " +
                    $"{Plural(moved, "sound")} will get a new number, keeping their order, and categories and " +
                    $"FoxCast sequences follow. " +
                    $"Nothing is written to the device until you Save.",
                confirmLabel: "Close gaps")) return;

        // Runs only after confirmation. The layout renumbers in memory; the device is not touched
        // until Save.
        await EditAsync(l => l.CloseGaps());
    }

    private bool CanCloseGaps() => CanEdit && HasClosableGaps;

    public string IssuesToggleText => IsIssueListExpanded ? "Hide" : "Show";

    [RelayCommand] private void ToggleIssueList() => IsIssueListExpanded = !IsIssueListExpanded;

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync() => _session.RescanAsync();

    private bool CanRescan() => !IsScanning && !IsSaving;

    /// <summary>
    /// Handles a finished load. The order matters: session flags first, then the radio channel
    /// (which needs `IsDeviceConnected`), then profile values, view mode, issues, tables and
    /// finally the source folder.
    /// </summary>
    private void OnLoaded()
    {
        var snapshot = _snapshot;
        SyncFromSession();
        // `SupportsRadioChannel` reads `IsDeviceConnected`, so this call must come after
        // `SyncFromSession`.
        RefreshRadioChannel();
        CategoriesFileName = snapshot.Profile.CategoriesFileName;
        PlayableFormats = ToFormatTokens(snapshot.Profile.PlayableExtensions);
        SupportsCategories = snapshot.Profile.SupportsCategories;
        // A device without categories is forced to the Sound List and the folder tab, since the
        // device-sounds tab only adds to categories. When the previous device lacked categories
        // and this one has them, Categories comes back; otherwise the current mode is kept.
        if (!SupportsCategories)
        {
            ViewMode = SoundsViewMode.SoundList;
            IsShowingDeviceSoundsTab = false;
        }
        else if (!_hadCategories)
        {
            ViewMode = SoundsViewMode.Categories;
        }

        // Remembered for the next load. The field starts true, so the first load keeps the default
        // mode.
        _hadCategories = SupportsCategories;

        RebuildIssues();
        // A new scan drops any selection left from the previous device.
        Refresh(resetSelection: true);
        // The folder is listed again because the device profile decides which files are listed.
        LoadSourceFolder();
    }

    /// <summary>
    /// Rebuilds the table, the category tree, the counters and the usage bars from the layout being
    /// edited (or the last scan). Selection is kept by slot number, by category instance, and — for the
    /// entry inside a category — by its position, unless a new one is given or the selection is reset.
    /// </summary>
    private void Refresh(
        bool resetSelection = false,
        int? selectSlot = null,
        LayoutCategory? selectCategory = null,
        int? selectEntryIndex = null)
    {
        // Needs both a scan and a connected device; otherwise the screen keeps its previous
        // content.
        if (_snapshot is not { } snapshot) return;
        if (_deviceDetectionService.CurrentDevice is not { } device) return;

        var profile = snapshot.Profile;

        // The slot to select after the rebuild: the explicit one, or else the current slot's
        // number unless resetting. Numbers are used because the row view models are replaced.
        var keepSlot = selectSlot ?? (resetSelection ? null : SelectedSlot?.Number);
        // Builds from the edited layout when there is one, otherwise from the scan.
        SlotRows = (_layout is not null ? SlotList.Build(_layout) : SlotList.Build(snapshot))
            .Select(r => new SlotRowViewModel(r))
            .ToList();
        // Rows are indexed by slot number here, so `SlotRows[n]` is slot n. Without a layout,
        // nothing is selected.
        SelectedSlot = keepSlot is int number && _layout is not null ? SlotRows[number] : null;
        DeviceSounds = SlotRows.Where(r => r.IsFilled).ToList();

        // Expanded nodes are remembered by their layout category, or by name when they have none,
        // because the rebuilt node view models start collapsed.
        var expanded = CategoryNodes.Where(c => c.IsExpanded).Select(c => (object?)c.Source ?? c.Name).ToHashSet();
        var keepCategory = selectCategory ?? (resetSelection ? null : _selectedCategory?.Source);
        // An entry index is kept only when the category selection isn't being changed; selecting a
        // category without an index selects the category itself.
        var keepEntry = selectEntryIndex ?? (resetSelection || selectCategory is not null ? null : _selectedEntry?.Index);

        var tree = _layout is not null ? CategoryTree.Build(_layout) : CategoryTree.Build(snapshot);
        CategoryNodes = tree?.Select(t =>
        {
            var node = new CategoryNodeViewModel(t);
            // A node opens if it was open before, or if an entry inside it is being selected, so
            // that entry is visible.
            node.IsExpanded = expanded.Contains((object?)t.Source ?? t.Name) ||
                              (selectEntryIndex is not null && t.Source == selectCategory);
            return node;
        }).ToList() ?? [];
        // A null tree means the device has no categories file.
        HasCategoriesFile = tree is not null;

        // The kept category is matched by reference to its layout object, so a renamed category
        // stays selected.
        var keptCategory = keepCategory is null
            ? null
            : CategoryNodes.FirstOrDefault(c => ReferenceEquals(c.Source, keepCategory));
        // An out-of-range index, such as -1 after removing a category's only entry, leaves only
        // the category selected.
        var entryRow = keptCategory is not null && keepEntry is int index && index >= 0 && index < keptCategory.Entries.Count
            ? keptCategory.Entries[index]
            : null;
        // The old node view models were replaced, so the fields are cleared first; this keeps
        // `SetCategorySelection` from changing `IsSelected` on objects no longer shown.
        _selectedCategory = null;
        _selectedEntry = null;
        SetCategorySelection(keptCategory, entryRow);

        var filled = SlotRows.Count(r => r.IsFilled);
        // The leading group isn't counted as a category.
        var usedCategories = CategoryNodes.Count(c => !c.IsLeadingGroup);
        // For example, 40 filled slots and 6 categories give "40 sounds · 6 categories"; without a
        // categories file, the text names the profile's missing file instead.
        DeviceSummary = !profile.SupportsCategories
            ? $"{filled} sounds"
            : HasCategoriesFile
                ? $"{filled} sounds · {usedCategories} categories"
                : $"{filled} sounds · no {profile.CategoriesFileName}";

        FilesUsed = filled;
        FilesMax = profile.SlotCount;
        FilesUsageText = $"{FilesUsed} / {FilesMax}";
        CategoriesUsed = usedCategories;
        CategoriesMax = profile.MaxCategories;
        CategoriesUsageText = HasCategoriesFile ? $"{CategoriesUsed} / {CategoriesMax}" : "None";

        // Example: 1000 total and 250 free bytes give 750 used, which is 75.0 percent. These are
        // the device's figures, without unsaved changes.
        var usedBytes = device.TotalBytes - device.FreeBytes;
        StorageUsedPercent = device.TotalBytes > 0 ? usedBytes * 100.0 / device.TotalBytes : 0;
        FreeSpaceText = $"{ByteSizeFormatter.Format(device.FreeBytes)} free";

        // Copied from the layout, so an edit marks the screen dirty right away.
        IsDirty = _layout?.IsDirty ?? false;

        // The issue count changes when gaps open up (or close down) as a slot is filled or emptied.
        RebuildIssues();

        // `CanEdit` depends on the layout, which doesn't notify, so its change is raised by hand.
        OnPropertyChanged(nameof(CanEdit));
        UpdateCommandStates();
    }

    private bool _hadCategories = true;

    /// <summary>The device was unplugged: back to the welcome state.</summary>
    private void Clear()
    {
        // Resets every displayed value to the disconnected state. Profile-derived values such as
        // `SupportsCategories` and the view mode are left for the next `OnLoaded`.
        IsDeviceConnected = false;
        _radioChannel = null;
        // `_radioChannel` is a plain field, so the text that depends on it is announced manually.
        OnPropertyChanged(nameof(SetRadioChannelText));
        IsDirty = false;
        ScanError = null;
        EditBlockedReason = null;
        LastSaveMessage = null;
        Issues.Clear();
        HasIssues = false;
        HasClosableGaps = false;
        IsIssueListExpanded = false;
        IssuesSummary = DeviceSummary = FilesUsageText = CategoriesUsageText = FreeSpaceText = "";
        FilesUsed = CategoriesUsed = 0;
        StorageUsedPercent = 0;
        SlotRows = [];
        DeviceSounds = [];
        CategoryNodes = [];
        SelectedSlot = null;
        _selectedCategory = null;
        _selectedEntry = null;
        UpdateCommandStates();
    }

    /// <summary>
    /// Re-evaluates every toolbar and menu command and the computed texts that depend on state
    /// raising no notifications: the selection fields, the layout and the profile.
    /// </summary>
    private void UpdateCommandStates()
    {
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        RenameCommand.NotifyCanExecuteChanged();
        NewCategoryCommand.NotifyCanExecuteChanged();
        ClearCategoriesCommand.NotifyCanExecuteChanged();
        RemoveAllSoundsCommand.NotifyCanExecuteChanged();
        InsertCommand.NotifyCanExecuteChanged();
        CloseGapsCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        DiscardChangesCommand.NotifyCanExecuteChanged();
        PrintLabelsCommand.NotifyCanExecuteChanged();
        SetRadioChannelCommand.NotifyCanExecuteChanged();
        AutoSortCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SupportsRadioChannel));
        OnPropertyChanged(nameof(SetRadioChannelHint));
        OnPropertyChanged(nameof(SupportsLabels));
        OnPropertyChanged(nameof(PrintLabelsHint));
        OnPropertyChanged(nameof(InsertButtonText));
    }

    // ---- Auto Sort ----

    [RelayCommand(CanExecute = nameof(CanAutoSort))]
    private async Task AutoSortAsync()
    {
        // Needs a layout and a sound library service; `CanAutoSort` normally keeps the command
        // from running without them.
        if (_layout is not { } layout || _soundLibrary is null) return;
        if (layout.SoundCount == 0)
        {
            await _dialogs.ShowAlertAsync("Auto Sort", "There are no sounds on the device to sort.");
            return;
        }

        // Reset in `finally`, so every way out, including a failed load or a declined
        // confirmation, re-enables the command.
        IsAutoSorting = true;
        try
        {
            // A library result without `Entries` counts as a failure: its message, or a default
            // one, is shown and nothing changes.
            var library = await _soundLibrary.LoadAsync();
            if (library.Entries is not { } entries)
            {
                await _dialogs.ShowAlertAsync("Auto Sort",
                    library.ErrorMessage ?? "The BELTELIX sound library couldn't be loaded.");
                return;
            }

            // The plan is built on a thread-pool thread; its categories are applied afterwards
            // through `EditAsync`.
            var plan = await System.Threading.Tasks.Task.Run(() =>
                AutoSortPlanner.Plan(layout, new SoundMatcher(entries), AutoSortPlanner.DefaultMinGroupSize));

            // A plan that can't fit within the profile's category limit is reported, and nothing
            // is changed.
            if (plan.CouldNotFit)
            {
                await _dialogs.ShowAlertAsync("Auto Sort",
                    $"The sounds can't be arranged into the {layout.Profile.MaxCategories} categories the {layout.Profile.DisplayName} allows, so nothing was changed.");
                return;
            }

            var confirmed = await _dialogs.ShowConfirmAsync(
                title: "Auto Sort",
                message: AutoSortMessage(plan, layout.Profile.DisplayName, library.SourceDescription),
                confirmLabel: "Sort sounds");
            if (!confirmed) return;

            // The plan's categories replace the current ones in a single edit; on success the view
            // switches to Categories so the result can be seen.
            if (await EditAsync(l => l.ReplaceCategories(plan.Categories)) && SupportsCategories)
                ViewMode = SoundsViewMode.Categories;
        }
        finally
        {
            IsAutoSorting = false;
        }
    }

    /// <summary>
    /// Also blocked while a scan runs, and for devices without categories.
    /// </summary>
    private bool CanAutoSort() =>
        _soundLibrary is not null && CanEdit && SupportsCategories && !IsAutoSorting && !IsScanning;

    /// <summary>The dialog text for Auto Sort. Static so the wording can be tested directly.</summary>
    public static string AutoSortMessage(AutoSortPlan plan, string modelName, string source)
    {
        // Exact and similar-name matches both count as recognised: 30 exact and 4 similar give "34
        // sounds recognised (4 by a similar name)."
        var recognised = plan.ExactCount + plan.SimilarCount;
        var lines = new List<string>
        {
            $"Sort the {plan.TotalSounds} sounds on the {modelName} into {plan.Categories.Count} categories, using {source}?",
            "",
            $"• {recognised} {(recognised == 1 ? "sound" : "sounds")} recognised" +
                (plan.SimilarCount > 0 ? $" ({plan.SimilarCount} by a similar name)" : "") + ".",
            $"• {plan.UnsortedCount} not recognised (free or third-party sounds), so they go to \"Unsorted\"."
        };
        // Index 4 places this right after the "not recognised" line, which it qualifies.
        if (plan.GuessedCount > 0)
            lines.Insert(4, $"• {plan.GuessedCount} of those not in the library were placed by the animal named in the sound's name.");

        if (plan.SimilarMatches.Count > 0)
        {
            lines.Add("");
            lines.Add("Matched by a similar name:");
            // At most five similar matches are listed: eight matches give five lines followed by
            // "and 3 more".
            lines.AddRange(plan.SimilarMatches.Take(5).Select(
                m => $"• \"{m.Sound.Name}\" as \"{m.MatchedName}\" (in {m.CategoryName})"));
            if (plan.SimilarMatches.Count > 5)
                lines.Add($"• and {plan.SimilarMatches.Count - 5} more");
        }
        if (plan.Merges.Count > 0)
        {
            lines.Add("");
            lines.Add($"To stay within the {modelName}'s category limit, small groups were combined:");
            // Merges follow the same five-line limit, with an "and N more" line for the rest.
            lines.AddRange(plan.Merges.Take(5).Select(m => $"• {m}"));
            if (plan.Merges.Count > 5)
                lines.Add($"• and {plan.Merges.Count - 5} more");
        }
        // Each warning is preceded by its own blank line.
        foreach (var warning in plan.Warnings)
        {
            lines.Add("");
            lines.Add(warning);
        }
        lines.Add("");
        lines.Add(
            "Your current categories will be replaced. Sounds are not renamed or renumbered, and " +
            "nothing is written to the device until you Save (Discard undoes it).");
        // Joined with newline characters, so the empty strings become blank lines in the dialog.
        return string.Join("\n", lines);
    }

    // ---- Label printing ----

    public bool SupportsLabels => IsDeviceConnected && _snapshot?.Profile.SupportsLabels == true;

    /// <summary>
    /// The conditions are checked in this order, so unsaved changes are reported before a running
    /// scan or save, and a blocked device last.
    /// </summary>
    public string PrintLabelsHint => IsDirty
        ? "Save your changes first, so the labels match what's on the device"
        : IsScanning || IsSaving
            ? "Wait until the device has finished"
            : IsEditBlocked
                ? "The device's contents have to be fixed first"
                : "Print the labels for the remote and the unit";

    /// <summary>
    /// Labels print only from a saved layout (not dirty), so the numbers and names on them are what
    /// the device holds.
    /// </summary>
    private bool CanPrintLabels() =>
        SupportsLabels && _layout is not null && !IsDirty && !IsScanning && !IsSaving && !IsEditBlocked;

    [RelayCommand(CanExecute = nameof(CanPrintLabels))]
    private async Task PrintLabelsAsync()
    {
        if (_layout is not { } layout || !layout.Profile.SupportsLabels) return;

        // Only filled slots are printed, as (number, name) pairs in slot order.
        var sounds = SlotList.Build(layout)
            .Where(r => r.Sound is not null)
            .Select(r => (r.Number, r.Sound!.Name))
            .ToList();
        // The connected unit's id is preferred; the profile's volume label is used when there is
        // none.
        var unitId = _deviceDetectionService.CurrentDevice?.UnitId ?? layout.Profile.VolumeLabel;
        var sheet = Tx5lrLabels.Build(layout.Profile, sounds, unitId);

        // Cancelling the preview prints nothing.
        if (!await _dialogs.ShowLabelPreviewAsync(sheet)) return;

        // The printer returns an error message, or null on success; without a printer, the fixed
        // message is shown as the error.
        var error = _labelPrinter is null
            ? "Printing isn't available here."
            : await _labelPrinter.PrintAsync(sheet);
        if (error is not null)
            await _dialogs.ShowAlertAsync("Couldn't print the labels", error);
    }

    // ---- Radio channel ----

    public bool SupportsRadioChannel => IsDeviceConnected && _snapshot?.Profile.SupportsRadioChannel == true;

    public string SetRadioChannelText => _radioChannel is { } channel
        ? $"Set channel ({channel})"
        : "Set channel";

    public string SetRadioChannelHint => IsScanning || IsSaving
        ? "Wait until the device has finished"
        : _radioChannel is { } channel
            ? $"The unit is on channel {channel}. Change it; the remote has to be set to the same channel"
            : "Change the unit's radio channel. The remote has to be set to the same channel";

    private void RefreshRadioChannel()
    {
        // Reads the device's settings file on every call. The result is null when the profile has
        // no radio channel or no device is connected.
        _radioChannel = SupportsRadioChannel && _deviceDetectionService.CurrentDevice is { } device
            ? RadioChannelFile.Read(device.RootPath).Channel
            : null;
        OnPropertyChanged(nameof(SetRadioChannelText));
        OnPropertyChanged(nameof(SetRadioChannelHint));
    }

    private bool CanSetRadioChannel() => SupportsRadioChannel && !IsScanning && !IsSaving;

    /// <summary>
    /// Sets the unit's radio channel. It isn't part of the layout being edited, so it's written
    /// straight away.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSetRadioChannel))]
    private async Task SetRadioChannelAsync()
    {
        // Needs a profile with a channel range and a connected device; the pattern binds both for
        // later use.
        if (_snapshot?.Profile is not { RadioChannel: { } range } profile ||
            _deviceDetectionService.CurrentDevice is not { } device) return;

        // The file is read again here instead of using the cached value, so the dialog describes
        // the file as it is now. A channel outside the range is shown but can't be entered.
        var reading = RadioChannelFile.Read(device.RootPath);
        var current = reading.Channel is { } onChannel
            ? $"The unit is on channel {onChannel}{(range.Contains(onChannel) ? "." : $", which is outside {range}.")}"
            : reading.FileExists
                ? "The unit's settings file has no channel in it yet."
                : "The unit hasn't made its settings file yet, so one will be created.";

        // Validation accepts only whole numbers inside the range, so a value one above `Max` is
        // refused; input is limited to two characters.
        var typed = await _dialogs.ShowTextInputAsync(
            title: "Set radio channel",
            message: $"{current} Enter a channel from {range.Min} to {range.Max}. The channel on the remote has to be set to the same number.",
            confirmLabel: "Set channel",
            initialText: reading.Channel?.ToString(),
            maxLength: 2,
            validate: t => int.TryParse(t, out var c) && range.Contains(c)
                ? null
                : $"Enter a whole number from {range.Min} to {range.Max}.",
            watermark: "Channel");
        // Null means the user cancelled; the parse repeats on a value that already passed
        // validation.
        if (typed is null || !int.TryParse(typed, out var channel)) return;

        // The input box may have been left open while the device was unplugged.
        if (_deviceDetectionService.CurrentDevice?.RootPath != device.RootPath)
        {
            await _dialogs.ShowAlertAsync("Couldn't set the channel", "The device was disconnected.");
            return;
        }
        // Entering the channel the unit already has skips the write and shows a notice.
        if (channel == reading.Channel)
        {
            await _dialogs.ShowAlertAsync("Radio channel", $"The unit is already on channel {channel}.");
            return;
        }

        string? error;
        // The session's write scope covers only the file write and is disposed before any dialog
        // is shown.
        using (_session.BeginWrite("Setting the radio channel…"))
            error = RadioChannelFile.Write(profile, device.RootPath, channel);

        // Read again whether or not the write failed, so the button shows the channel actually in
        // the file.
        RefreshRadioChannel();

        if (error is null)
            await _dialogs.ShowAlertAsync("Radio channel set",
                $"The unit is now on channel {channel}. Set the remote to channel {channel} as well, so they match.");
        else
            await _dialogs.ShowAlertAsync("Couldn't set the channel", error);
    }

    private void OnInsertTargetChanged() => UpdateCommandStates();

    /// <summary>
    /// Runs a layout edit: it says why nothing happened, or refreshes the screen. The select arguments
    /// move the main-panel selection onto a slot, a category or an entry afterwards.
    /// </summary>
    private async Task<bool> EditAsync(
        Func<DeviceLayout, string?> edit,
        int? selectSlot = null,
        LayoutCategory? selectCategory = null,
        int? selectEntryIndex = null)
    {
        // Without a layout, returns false and changes nothing.
        if (_layout is not { } layout) return false;

        // A layout edit returns null on success or a message. On failure, the message is shown and
        // the screen isn't refreshed.
        if (edit(layout) is { } error)
        {
            await _dialogs.ShowAlertAsync("Can't do that", error);
            return false;
        }

        // Passes `this`, so this view model's own `Edited` handler ignores the echo of its edit.
        _session.NotifyEdited(this);
        // Callers that pass no selection arguments keep the current selection through `Refresh`.
        Refresh(selectSlot: selectSlot, selectCategory: selectCategory, selectEntryIndex: selectEntryIndex);
        return true;
    }

    // ---- Toolbar commands ----

    [RelayCommand(CanExecute = nameof(CanMove))]
    private Task MoveUpAsync() => MoveAsync(-1);

    [RelayCommand(CanExecute = nameof(CanMove))]
    private Task MoveDownAsync() => MoveAsync(+1);

    /// <summary>
    /// List mode needs a selected slot, even an empty one; Categories mode needs a real category,
    /// with or without an entry.
    /// </summary>
    private bool CanMove() => CanEdit && (IsSoundListMode ? SelectedSlot is not null : _selectedCategory?.Source is not null);

    private Task MoveAsync(int delta)
    {
        if (IsSoundListMode && SelectedSlot is { } slot)
        {
            // The selection follows the sound: moving slot 5 up selects slot 4.
            var newSlot = slot.Number + delta;
            return EditAsync(l => delta < 0 ? l.MoveUp(slot.Number) : l.MoveDown(slot.Number), selectSlot: newSlot);
        }

        if (IsCategoriesMode && _selectedCategory?.Source is { } category)
        {
            // An entry move keeps the entry selected at its new index, so index 2 moved down
            // selects index 3. Without an entry, the whole category moves and stays selected.
            if (_selectedEntry is { } entry)
                return EditAsync(l => delta < 0 ? l.MoveEntryUp(category, entry.Index) : l.MoveEntryDown(category, entry.Index),
                    selectCategory: category, selectEntryIndex: entry.Index + delta);
            return EditAsync(l => delta < 0 ? l.MoveCategoryUp(category) : l.MoveCategoryDown(category), selectCategory: category);
        }

        // Reached when the mode and the selection don't match, such as Categories mode with no
        // category.
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveAsync()
    {
        if (_layout is not { } layout) return;

        // In list mode, only a filled slot can be removed, and the same slot number stays selected
        // afterwards.
        if (IsSoundListMode && SelectedSlot is { IsFilled: true } slot)
        {
            // Removing a sound doesn't stop FoxCast from referring to its slot, so the
            // confirmation says which sequences point at it.
            if (layout.Slots[slot.Number] is { } sound)
            {
                // Confirmation is asked only when some sequence plays the sound; declining cancels
                // the removal.
                var users = layout.FoxCastUsersOf(sound);
                if (users.Count > 0 && !await _dialogs.ShowConfirmAsync(
                        title: "Sound used by FoxCast",
                        message:
                            $"\"{sound.Name}\" is played by {string.Join(", ", users.Select(u => $"\"{u}\""))}.\n\n" +
                            $"If you remove it, those sequences will point at an empty slot (or whatever is placed there " +
                            $"later) until they're edited.",
                        confirmLabel: "Remove anyway",
                        destructive: true)) return;

                await EditAsync(l => l.RemoveSound(slot.Number), selectSlot: slot.Number);
            }

            return;
        }

        if (IsCategoriesMode && _selectedCategory?.Source is { } category)
        {
            if (_selectedEntry is { } entry)
            {
                // The edit always reports success. The selection moves to the entry now at the
                // same index, or to the new last one: with 5 entries, removing index 4 selects
                // min(4, 3) = 3.
                await EditAsync(l => { l.RemoveFromCategory(category, entry.Index); return null; },
                    selectCategory: category, selectEntryIndex: Math.Min(entry.Index, category.Entries.Count - 2));
                return;
            }

            // An empty category is removed without asking.
            if (category.Entries.Count > 0 && !await _dialogs.ShowConfirmAsync(
                    title: "Remove category",
                    message: $"Remove the category \"{category.Name}\"?\n\nIts {category.Entries.Count} sound(s) stay on the device and in the Sound List.",
                    confirmLabel: "Remove category",
                    destructive: true)) return;

            await EditAsync(l => { l.RemoveCategory(category); return null; });
        }
    }

    private bool CanRemove() => CanEdit && (IsSoundListMode ? SelectedSlot is { IsFilled: true } : _selectedCategory?.Source is not null);

    [RelayCommand(CanExecute = nameof(CanRename))]
    private async Task RenameAsync()
    {
        if (_layout is not { } layout) return;
        var profile = layout.Profile;

        // The sound to rename is the selected slot in list mode, or the selected entry's slot in
        // Categories mode unless that entry is a missing marker; either way the slot must hold a
        // sound.
        if ((IsSoundListMode ? SelectedSlot?.Number : (_selectedEntry is { } e && !e.IsMissing ? e.Number : null)) is { } number &&
            layout.Slots[number] is { } sound)
        {
            // Validation lets the unchanged name through, so confirming just closes the dialog;
            // the edit below runs only for a different name.
            var name = await _dialogs.ShowTextInputAsync(
                title: "Rename sound",
                message: $"New name for sound {number:D3}. The number and format ({sound.Extension}) stay the same.",
                confirmLabel: "Rename",
                initialText: sound.Name,
                maxLength: profile.MaxSoundNameLength,
                validate: text => text == sound.Name ? null : NameRules.ValidateTypedName(text, profile.MaxSoundNameLength));
            // Afterwards the slot is selected again in list mode, or the same category and entry
            // in Categories mode.
            if (name is not null && name != sound.Name)
                await EditAsync(l => l.RenameSound(number, name), selectSlot: IsSoundListMode ? number : null,
                    selectCategory: _selectedCategory?.Source, selectEntryIndex: _selectedEntry?.Index);
            return;
        }

        // With no entry selected, the category itself is renamed.
        if (IsCategoriesMode && _selectedEntry is null && _selectedCategory?.Source is { } category)
        {
            var name = await _dialogs.ShowTextInputAsync(
                title: "Rename category",
                message: "New name for this category.",
                confirmLabel: "Rename",
                initialText: category.Name,
                maxLength: profile.MaxCategoryNameLength,
                validate: text => text == category.Name ? null : NameRules.ValidateCategoryName(text, profile.MaxCategoryNameLength));
            if (name is not null && name != category.Name)
                await EditAsync(l => l.RenameCategory(category, name), selectCategory: category);
        }
    }

    /// <summary>
    /// Follows `RenameAsync`'s choice: a filled slot, an entry that isn't missing, or a category
    /// with no entry selected.
    /// </summary>
    private bool CanRename() => CanEdit && (IsSoundListMode
        ? SelectedSlot is { IsFilled: true }
        : (_selectedEntry is { IsMissing: false } || _selectedEntry is null && _selectedCategory?.Source is not null));

    [RelayCommand(CanExecute = nameof(CanNewCategory))]
    private async Task NewCategoryAsync()
    {
        if (_layout is not { } layout) return;

        // The dialog states where the category will go: after the selected one, or at the end.
        var name = await _dialogs.ShowTextInputAsync(
            title: "New category",
            message: _selectedCategory?.Source is { } after
                ? $"The new category goes after \"{after.Name}\"."
                : "The new category goes at the end of the list.",
            confirmLabel: "Create",
            maxLength: layout.Profile.MaxCategoryNameLength,
            validate: text => NameRules.ValidateCategoryName(text, layout.Profile.MaxCategoryNameLength));
        if (name is null) return;

        // The new category goes right after the selected category; null asks the layout to append
        // it.
        var index = _selectedCategory?.Source is { } c ? layout.Categories.IndexOf(c) + 1 : (int?)null;
        await EditAsync(l => l.AddCategory(name, index));
        // Selects the first category with exactly the entered name once the edit has run.
        if (layout.Categories.FirstOrDefault(c => c.Name == name) is { } created)
            Refresh(selectCategory: created);
    }

    private bool CanNewCategory() => CanEdit && IsCategoriesMode;

    // ---- Categories menu ----

    [RelayCommand(CanExecute = nameof(CanClearCategories))]
    private async Task ClearCategoriesAsync()
    {
        if (_layout is not { } layout) return;
        // The counts feed the wording. `Replace` turns `Plural`'s regular form into the right one:
        // 3 gives "3 categorys" and then "3 categories", while 1 stays "1 category".
        var (categories, entries) = layout.CategoryCounts;
        if (!await _dialogs.ShowConfirmAsync(
                title: "Clear categories",
                message:
                    $"Remove all {Plural(categories, "category").Replace("categorys", "categories")} and their " +
                    $"{Plural(entries, "sound entry").Replace("entrys", "entries")} from {layout.Profile.CategoriesFileName}?\n\n" +
                    $"The sounds themselves are not touched, but the remote's category view will be empty until you " +
                    $"build new categories.\n\nNothing is written to the device until you Save, and Discard undoes this.",
                confirmLabel: "Clear categories",
                destructive: true)) return;
        await EditAsync(l => l.ClearCategories());
    }

    /// <summary>
    /// Available only in Categories mode, with an editable layout that has at least one category or
    /// entry to clear.
    /// </summary>
    private bool CanClearCategories()
    {
        if (!CanEdit || !IsCategoriesMode || _layout is not { } layout) return false;
        var (categories, entries) = layout.CategoryCounts;
        return categories > 0 || entries > 0;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveAllSounds))]
    private async Task RemoveAllSoundsAsync()
    {
        if (_layout is not { } layout) return;
        // Counts sequences with at least one sound step; null sequences are skipped.
        var sequencesAffected = layout.Sequences.Count(s => s?.Steps.Any(step => step.IsSoundStep) == true);
        var impactLine = $"Remove all {Plural(layout.SoundCount, "sound")} from the {layout.Profile.DisplayName}?\n\n" +
            $"Category names stay, but the sounds in them go with the sounds.";

        if (sequencesAffected > 0)
            impactLine += $" {Plural(sequencesAffected, "FOXCAST sequence")} stay, but any steps that play " +
                $"these sounds will have nothing to play.\n\n";
        else
            impactLine += "\n\n";

        var message = $"{impactLine}Nothing is written to the device until you Save. The Save confirmation lists what will be deleted, and Discard undoes this.";
        if (!await _dialogs.ShowConfirmAsync(
                title: "Remove all sounds",
                message: message,
                confirmLabel: "Remove all sounds",
                destructive: true)) return;
        await EditAsync(l => l.RemoveAllSounds());
    }

    private bool CanRemoveAllSounds() => CanEdit && IsSoundListMode && _layout is { } layout && layout.SoundCount > 0;

    // ---- Inserting ----

    public string InsertButtonText =>
        IsShowingDeviceSoundsTab
            ? IsSoundListMode
                ? "Switch to Categories to add these to a category"
                : TargetCategory is not { } category
                    ? "Select a category first"
                    : _selectedDeviceSounds.Count == 0
                        ? "Select sounds to add to \"" + category.Name + "\""
                        : $"Add {Plural(_selectedDeviceSounds.Count, "sound")} to \"{category.Name}\""
            : _selectedSourceFiles.Count switch
            {
                0 => "Select files to insert",
                var n when IsSoundListMode => SelectedSlot is { } s
                    ? $"Insert {Plural(n, "file")} at {s.NumberText}"
                    : $"Insert {Plural(n, "file")} into the first empty slots",
                var n when TargetCategory is { } c => $"Add {Plural(n, "file")} to \"{c.Name}\"",
                _ => "Select a category first"
            };

    /// <summary>
    /// Appends a plain "s": 1 gives "1 sound" and 3 gives "3 sounds". Callers adjust irregular
    /// nouns themselves.
    /// </summary>
    private static string Plural(int count, string noun) => count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// Index to insert at when a category entry (or missing marker) is selected — i.e. right after it.
    /// Null means append to the category.
    /// </summary>
    private int? SelectedEntryInsertIndex => _selectedEntry is { } entry ? entry.Index + 1 : null;

    /// <summary>
    /// Two sources: the device-sounds tab adds existing slots to the target category; the folder
    /// tab adds new files at a slot, into the first empty slots, or into the target category.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInsert))]
    private async Task InsertAsync()
    {
        if (IsShowingDeviceSoundsTab)
        {
            // The sounds go right after the selected entry, or at the end when only the category
            // is selected.
            if (TargetCategory is { } category)
                await AddDeviceSoundsToCategoryAsync(_selectedDeviceSounds.Select(s => s.Number).ToList(),
                    to: category, index: SelectedEntryInsertIndex);
            return;
        }

        var files = _selectedSourceFiles.Select(f => f.File).ToList();
        // Gathers the problems from preparing and applying, so a single alert reports them all.
        var problems = new List<string>();
        if (IsSoundListMode)
        {
            // A null slot means the files fill the first empty slots.
            AddFilesAtSlot(files, SelectedSlot?.Number, problems);
        }
        else if (TargetCategory is { } category)
        {
            AddFilesToCategory(files, category, SelectedEntryInsertIndex, problems);
        }

        await ReportProblemsAsync(problems);
    }

    /// <summary>
    /// Matches `InsertButtonText`: device sounds need Categories mode, a target and a selection;
    /// files need a selection and, outside list mode, a target category.
    /// </summary>
    private bool CanInsert()
    {
        if (!CanEdit) return false;
        if (IsShowingDeviceSoundsTab)
            return IsCategoriesMode && TargetCategory is not null && _selectedDeviceSounds.Count > 0;
        return _selectedSourceFiles.Count > 0 && (IsSoundListMode || TargetCategory is not null);
    }

    // ---- Drag and drop ----

    public bool CanAcceptDrops => CanEdit;

    // ---- Filenames into the device ----

    /// <summary>
    /// Turns source files into new sounds for the layout, checking that there are enough empty slots
    /// (when asked) and enough free space. Files that can't be used are reported in <paramref name="problems"/>.
    /// </summary>
    private List<LayoutSound> PrepareNewSounds(DeviceLayout layout, IEnumerable<SourceFile> files, List<string> problems,
        bool needFreeSlots = true)
    {
        // Each file the profile can't use is recorded with its problem, and the remaining files
        // are still converted.
        var sounds = new List<LayoutSound>();
        foreach (var file in files)
        {
            if (SourceImport.ToLayoutSound(layout.Profile, file, out var problem) is { } sound)
                sounds.Add(sound);
            else
                problems.Add(problem!);
        }

        // With nothing usable, returns before the slot and space checks.
        if (sounds.Count == 0) return sounds;

        // Only appends need enough empty slots, and the check is all or nothing: 5 sounds with 3
        // free slots adds none.
        if (needFreeSlots && sounds.Count > layout.EmptySlotCount)
        {
            problems.Add($"Not enough empty slots: {Plural(sounds.Count, "sound")} to add, {layout.EmptySlotCount} free.");
            return [];
        }

        // With no device connected, the space check is skipped.
        if (_deviceDetectionService.CurrentDevice is { } device)
        {
            // Files without a known size count as 0 bytes.
            var bytes = sounds.Sum(s => s.SizeBytes ?? 0);
            // Free space minus the bytes that pending edits add: 10 MB free with 4 MB net new
            // leaves 6 MB, so 7 MB of new sounds is refused. A negative result is shown as 0.
            var free = device.FreeBytes - layout.NetNewBytes;
            if (bytes > free)
            {
                problems.Add(
                    $"Not enough space on the device: these need {ByteSizeFormatter.Format(bytes)}, " +
                    $"about {ByteSizeFormatter.Format(Math.Max(free, 0))} is free (counting unsaved changes).");
                return [];
            }
        }

        return sounds;
    }

    private void AddFilesAtSlot(IReadOnlyList<SourceFile> files, int? slot, List<string> problems)
    {
        if (_layout is not { } layout) return;
        // Inserting at a given slot skips the empty-slot check; the layout's `InsertAt` returns
        // any error itself.
        var sounds = PrepareNewSounds(layout, files, problems, needFreeSlots: slot is null);
        if (sounds.Count == 0) return;

        if (slot is { } at)
        {
            ApplyEdit(l => l.InsertAt(at, sounds), problems, selectSlot: at);
            return;
        }

        // Appending: remember where the first sound landed, so it can be selected.
        int? first = null;
        // `first` keeps the first result from `AddToFirstAvailable`, so sounds placed in slots 7
        // and 9 give 7. `ApplyEdit` refreshes, then the second `Refresh` selects that slot.
        ApplyEdit(l =>
        {
            foreach (var sound in sounds)
            {
                var added = l.AddToFirstAvailable(sound);
                first ??= added;
            }
            return null;
        }, problems);
        if (first is { } n) Refresh(selectSlot: n);
    }

    /// <summary>One insertion point shared by the insert button and dropping onto a category.</summary>
    private void AddFilesToCategory(IReadOnlyList<SourceFile> files, LayoutCategory category, int? index, List<string> problems)
    {
        if (_layout is not { } layout) return;
        var sounds = PrepareNewSounds(layout, files, problems);
        if (sounds.Count == 0) return;

        // The default position is after the last entry.
        var position = index ?? category.Entries.Count;
        string? Edit(DeviceLayout l)
        {
            string? firstError = null;
            // Sounds go to consecutive positions so they keep their order. Every sound is tried
            // even after one fails, and only the first error is returned.
            for (var i = 0; i < sounds.Count; i++)
                firstError ??= l.DropOnCategory(category, sounds[i], out _, position + i);
            return firstError;
        }

        // Selects the last sound added: at position 3 with two sounds, index 4 is selected.
        if (ApplyEdit(Edit, problems))
            Refresh(selectCategory: category, selectEntryIndex: position + sounds.Count - 1);
    }

    /// <summary>
    /// Copies sounds already on the device into a category (the "Device Sounds" tab).
    /// Existing slots keep their numbers and slot files; only the category map changes.
    /// </summary>
    private async Task AddDeviceSoundsToCategoryAsync(IReadOnlyList<int> numbers, LayoutCategory to, int? index)
    {
        if (_layout is not { } layout) return;

        // Numbers outside the slot range and empty slots (null) are dropped, so a number that is
        // no longer valid is ignored.
        var sounds = numbers
            .Where(n => n >= 0 && n < layout.Slots.Count)
            .Select(n => layout.Slots[n])
            .OfType<LayoutSound>()
            .ToList();
        // With nothing to add, there is no refresh and no alert.
        if (sounds.Count == 0) return;

        var position = index ?? to.Entries.Count;
        var problems = new List<string>();
        if (ApplyEdit(l =>
        {
            // The same consecutive placement as for files; the slots and their numbers are
            // untouched, and only the category entries change.
            for (var i = 0; i < sounds.Count; i++)
                l.AddToCategory(to, sounds[i], position + i);
            return null;
        }, problems))
        {
            Refresh(selectCategory: to, selectEntryIndex: position + sounds.Count - 1);
        }

        await ReportProblemsAsync(problems);
    }

    private LayoutCategory? EnsureCategory(string folderName, int? index, List<string> problems)
    {
        if (_layout is not { } layout) return null;
        // The folder name is first made to fit the profile's naming rules, then matched
        // case-insensitively against existing categories; a match is reused.
        var name = NameRules.SanitizeCategoryName(folderName, layout.Profile.MaxCategoryNameLength);
        if (layout.Categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) is { } existing)
            return existing;

        // Added straight to the layout rather than through `ApplyEdit`; the caller's later edits
        // and refresh make it appear.
        if (layout.AddCategory(name, index) is { } error)
        {
            problems.Add($"Folder \"{folderName}\" wasn't added: {error}");
            return null;
        }
        // `AddCategory` succeeded, so a category with exactly this name now exists.
        return layout.Categories.First(c => c.Name == name);
    }

    /// <summary>
    /// Applies an edit and refreshes the screen, returning whether it succeeded. Its complaint goes into
    /// <paramref name="problems"/>, so callers can pool messages into one alert.
    /// </summary>
    private bool ApplyEdit(Func<DeviceLayout, string?> edit, List<string> problems, int? selectSlot = null)
    {
        // Unlike `EditAsync`, this notifies the session and refreshes even when the edit fails, so
        // any part it applied is shown; the message goes into `problems` instead of a dialog.
        if (_layout is not { } layout) return false;

        var error = edit(layout);
        if (error is not null)
            problems.Add(error);

        _session.NotifyEdited(this);
        Refresh(selectSlot: selectSlot);
        return error is null;
    }

    /// <summary>
    /// Problems are separated by blank lines; there is no alert when the list is empty.
    /// </summary>
    private Task ReportProblemsAsync(List<string> problems) => problems.Count == 0
        ? Task.CompletedTask
        : _dialogs.ShowAlertAsync("Some items weren't added", string.Join("\n\n", problems));

    // ---- Saving ----

    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))]
    private Task SaveAsync() => _session.SaveAsync();

    [RelayCommand(CanExecute = nameof(CanSaveOrDiscard))]
    private Task DiscardChangesAsync() => _session.DiscardAsync();

    /// <summary>
    /// Needs unsaved changes, with no scan or save in progress.
    /// </summary>
    private bool CanSaveOrDiscard() => IsDirty && !IsSaving && !IsScanning;

    // ---- Drag and drop onto the lists ----

    public bool CanDropOnCategory(CategoryNodeViewModel node) => CanEdit && node.Source is not null;

    /// <summary>
    /// Files dropped onto the Sound List, including those inside dropped folders, are inserted from
    /// that slot on.
    /// </summary>
    public async Task DropPathsOnSlotAsync(IReadOnlyList<string> paths, int slot)
    {
        if (_layout is not { } layout) return;
        // Expanding the drop sorts the paths into usable files and skipped items; the skipped
        // messages start the problem list.
        var batch = SourceImport.ExpandDrop(layout.Profile, paths);

        var problems = new List<string>(batch.Skipped);
        // Loose files and folder contents all go in from the drop slot onwards, in the batch's
        // order.
        AddFilesAtSlot(batch.AllFiles.ToList(), slot, problems);

        await ReportProblemsAsync(problems);
    }

    /// <summary>
    /// Files dropped onto a category are added to it, after the entry they land on (or at the end);
    /// a dropped folder becomes (or reuses) a category of that name and its files go in. Each new
    /// folder category lands after the one before it.
    /// </summary>
    public async Task DropPathsOnCategoryAsync(IReadOnlyList<string> paths, CategoryNodeViewModel? node, CategoryEntryViewModel? entry)
    {
        if (_layout is not { } layout) return;
        var batch = SourceImport.ExpandDrop(layout.Profile, paths);

        var problems = new List<string>(batch.Skipped);
        // Null when the drop landed outside any category or on a node without a layout category.
        var category = node?.Source;

        // Loose files need a category to land in; otherwise they are reported instead of added.
        if (batch.Files.Count > 0)
        {
            if (category is not null)
                AddFilesToCategory(batch.Files, category, entry is null ? null : entry.Index + 1, problems);
            else
                problems.Add($"{Plural(batch.Files.Count, "file")} weren't added: drop files onto a category.");
        }

        // Folder categories are placed after the drop target, or appended when there is no target.
        int? folderIndex = category is null ? null : layout.Categories.IndexOf(category) + 1;
        foreach (var folder in batch.Folders)
        {
            var folderCategory = EnsureCategory(folder.Name, folderIndex, problems);
            if (folderCategory is null) continue;
            // The index advances only when the folder produced a new category at that index, so
            // the next folder lands after it; reusing an existing category leaves the index where
            // it was.
            if (folderIndex is { } next && layout.Categories.IndexOf(folderCategory) == next)
                folderIndex = next + 1;
            // A folder's files go at the end of its category.
            AddFilesToCategory(folder.Files, folderCategory, null, problems);
        }

        // A final refresh shows categories made by `EnsureCategory`, even ones that received no
        // files.
        Refresh();
        await ReportProblemsAsync(problems);
    }

    public Task DropDeviceSoundsOnCategoryAsync(IReadOnlyList<int> numbers, CategoryNodeViewModel node, CategoryEntryViewModel? entry)
    {
        if (node.Source is not { } category) return Task.CompletedTask;
        // Existing sounds land after the entry they are dropped on, or at the end of the category.
        return AddDeviceSoundsToCategoryAsync(numbers, to: category, index: entry is null ? null : entry.Index + 1);
    }

    // ---- Drag and drop within the lists (reordering) ----

    /// <summary>A filled slot can be dragged onto another slot to move it there.</summary>
    public bool CanDragSlot(SlotRowViewModel row) => CanEdit && row.IsFilled;

    /// <summary>
    /// A slot can't be dropped onto itself; empty target slots are allowed.
    /// </summary>
    public bool CanDropSlotOn(int fromSlot, SlotRowViewModel target) => CanEdit && target.Number != fromSlot;

    /// <summary>
    /// The moved sound stays selected at its new slot.
    /// </summary>
    public Task MoveSlotAsync(int fromSlot, int toSlot) =>
        EditAsync(l => l.MoveSlot(fromSlot, toSlot), selectSlot: toSlot);

    public bool CanDragEntry(CategoryEntryViewModel entry) => CanEdit && entry.Parent.Source is not null;
    public bool CanDragCategory(CategoryNodeViewModel node) => CanEdit && node.Source is not null;

    /// <summary>
    /// An entry can move between real categories, but not onto itself.
    /// </summary>
    public bool CanDropEntryOn(CategoryEntryViewModel dragged, CategoryNodeViewModel targetNode, CategoryEntryViewModel? targetEntry) =>
        CanEdit && dragged.Parent.Source is not null && targetNode.Source is not null && targetEntry != dragged;

    /// <summary>
    /// Moves (or copies) a category entry. Within the same category it takes the target entry's place
    /// (or goes last); otherwise it goes right after the target entry, or at the end of the category.
    /// </summary>
    public Task MoveEntryAsync(CategoryEntryViewModel dragged, CategoryNodeViewModel targetNode, CategoryEntryViewModel? targetEntry, bool copy)
    {
        if (dragged.Parent.Source is not { } from || targetNode.Source is not { } to) return Task.CompletedTask;
        // In the same category and not copying, the entry takes the target's index, or the last
        // index; otherwise it goes after the target, or at the end. For target index 2: same
        // category gives 2, another category gives 3.
        var toIndex = targetEntry is null
            ? from == to && !copy ? to.Entries.Count - 1 : to.Entries.Count
            : from == to && !copy
                ? targetEntry.Index
                : targetEntry.Index + 1;

        // The moved or copied entry is selected at its new index.
        return EditAsync(l => l.MoveEntry(from, dragged.Index, to, toIndex, copy), selectCategory: to, selectEntryIndex: toIndex);
    }

    public bool CanDropCategoryOn(CategoryNodeViewModel dragged, CategoryNodeViewModel target) => CanEdit && dragged.Source is not null && target.Source is not null && dragged != target;

    public Task MoveCategoryAsync(CategoryNodeViewModel dragged, CategoryNodeViewModel target)
    {
        if (_layout is not { } layout || dragged.Source is not { } category || target.Source is not { } targetCategory)
            return Task.CompletedTask;
        // The dragged category takes the target's current index.
        var toIndex = layout.Categories.IndexOf(targetCategory);

        return EditAsync(l => l.MoveCategory(category, toIndex), selectCategory: category);
    }
}
