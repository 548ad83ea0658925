using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorneRa.App.ViewModels;

namespace NorneRa.App.Views;

public partial class SoundsView : UserControl
{
    // Drag threshold in device-independent pixels.
    private const double DragThreshold = 4d;

    // How close to the top/bottom edge of a list a drag may hover before it
    // auto-scrolls, and the furthest distance it scrolls per timer tick.
    private const double AutoScrollEdgeZone = 40d;
    private const double AutoScrollMaxSpeedPerTick = 14d;

    // A press in the sources or device list parks here; the drag only actually starts once the
    // pointer has moved past the threshold. Pressing and releasing without dragging is how the
    // row gets selected - deferring the drag start keeps the two gestures independent.
    private PointerPressedEventArgs? _dragPressArgs;
    private Point _dragStartPoint;
    private object? _dragCandidate;
    // The list's selection as the press found it: with toggle selection the press itself then
    // takes a selected row out of it.
    private List<object>? _dragPressSelection;

    // Drag-over auto-scroll: a timer scrolls a list while the pointer hovers near its
    // top or bottom edge.
    private DispatcherTimer? _autoScrollTimer;
    private ScrollViewer? _autoScrollTarget;
    private double _autoScrollDelta;

    // On macOS every in-app drag item also carries a plain text label.
    private static DataTransferItem CreateDragItem<T>(DataFormat<T> format, T value) where T : class
    {
        var item = DataTransferItem.Create(format, value);
        // Other platforms get the typed value alone.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            item.SetText("BELTELIX sound");
        }
        return item;
    }

    public SoundsView()
    {
        InitializeComponent();

        // The row templates are built in code: the slot row (SlotRowTemplate), the category row
        // (BuildCategoryRow) and the format chips.
        var templateServices = new TemplateServices(this);
        SlotListBox.ItemTemplate = new FuncDataTemplate<SlotRowViewModel>(
            (_, _) => (Control)SlotRowTemplate.Build(templateServices)!, supportsRecycling: true);
        CategoryTreeItems.ItemTemplate = new FuncDataTemplate<CategoryNodeViewModel>((_, _) => BuildCategoryRow());
        PlayableFormatsItems.ItemsPanel = TokenChipsPanelTemplate;
        PlayableFormatsItems.ItemTemplate = TokenChipTemplate;

        // Any pointer release, even one a row already handled, ends a pending drag and
        // stops the drag-over auto-scroll.
        AddHandler(PointerReleasedEvent, (_, _) =>
        {
            DisarmDrag();
            StopAutoScroll();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private SoundsViewModel? ViewModel => DataContext as SoundsViewModel;

    // --- Selection (every press on a row selects it; the list mirrors the view-model) ---

    private bool IsLeftClick(PointerPressedEventArgs e) =>
        e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;

    /// <summary>The twisty beside a category heading: a left click toggles it rather than
    /// selecting the category.</summary>
    private void CategoryChevron_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps the category row handler from also selecting the
        // category and arming a drag.
        if (sender is Control { DataContext: CategoryNodeViewModel node } && IsLeftClick(e))
        {
            node.ToggleExpandedCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>A left click on a category row selects it, then arms a potential category drag.</summary>
    private void CategoryRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: CategoryNodeViewModel node } && IsLeftClick(e))
        {
            ViewModel?.SelectCategory(node);
            ArmDrag(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>Double-clicking a category expands or collapses it, as in Explorer.</summary>
    private void CategoryRow_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only the category's expanded state is toggled here; a double click does not arm a drag.
        if (sender is Control { DataContext: CategoryNodeViewModel node })
        {
            node.ToggleExpandedCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>A left click on a sound entry inside a category selects it, then arms a potential
    /// entry drag.</summary>
    private void CategoryEntry_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { DataContext: CategoryEntryViewModel entry } && IsLeftClick(e))
        {
            ViewModel?.SelectEntry(entry);
            ArmDrag(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>Keeps the view-model's multi-selection of source .wav files in step with the list.</summary>
    private void SourceFilesListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && ViewModel is { } viewModel)
        {
            // SelectedItems can be null; an empty set is then passed, which clears the
            // view-model's selection. While the list is being replaced it still holds the old
            // rows: only rows of the current list count.
            viewModel.SetSelectedSourceFiles(listBox.SelectedItems?.OfType<SourceFileItemViewModel>().Where(viewModel.SourceFiles.Contains) ?? Array.Empty<SourceFileItemViewModel>());
        }
    }

    /// <summary>Keeps the view-model's multi-selection of device sounds in step with the list.</summary>
    private void DeviceSoundsListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && ViewModel is { } viewModel)
        {
            viewModel.SetSelectedDeviceSounds(listBox.SelectedItems?.OfType<SlotRowViewModel>().Where(viewModel.DeviceSounds.Contains) ?? Array.Empty<SlotRowViewModel>());
        }
    }

    // --- Drag sources: parked at press, started on move (see DragThreshold) ---

    private void SourceFileRow_OnPointerPressed(object? sender, PointerPressedEventArgs e) => ArmDrag(sender, e);

    private void DeviceSoundRow_OnPointerPressed(object? sender, PointerPressedEventArgs e) => ArmDrag(sender, e);

    private void ArmDrag(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control control && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            // Coordinates are relative to the view: pressing the row pointer-captures it, so
            // moves inside it arrive with different local coordinates.
            _dragPressArgs = e;
            _dragStartPoint = e.GetPosition(this);
            _dragCandidate = control.DataContext;
            _dragPressSelection = control.FindAncestorOfType<ListBox>()?.SelectedItems?.Cast<object>().ToList();
        }
    }

    private void DisarmDrag()
    {
        _dragPressArgs = null;
        _dragCandidate = null;
    }

    private async void SourceFileRow_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (TakeDragStart(e) is not { } start || start.Candidate is not SourceFileItemViewModel file)
        {
            return;
        }
        var dragged = DraggedItems(SourceFilesListBox, file);
        var data = new DataTransfer();
        data.Add(CreateDragItem(SourceFilePathsFormat, dragged.Select(f => f.File.Path).ToArray()));
        // Files from the source list are offered as a copy only; the list itself never loses them.
        await DragDrop.DoDragDropAsync(start.Args, data, DragDropEffects.Copy);
    }

    private async void DeviceSoundRow_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (TakeDragStart(e) is not { } start || start.Candidate is not SlotRowViewModel slot)
        {
            return;
        }
        var dragged = DraggedItems(DeviceSoundsListBox, slot);
        var data = new DataTransfer();
        data.Add(CreateDragItem(DeviceSoundNumbersFormat, dragged.Select(s => s.Number).ToArray()));
        await DragDrop.DoDragDropAsync(start.Args, data, DragDropEffects.Copy);
    }

    // --- Drag within the device (placement lists) ---

    private void SlotRow_OnPointerPressed(object? sender, PointerPressedEventArgs e) => ArmDrag(sender, e);

    private async void SlotRow_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // The view-model decides whether this slot may be dragged. If it refuses, the arm has
        // already been cleared, so later moves in the same press cannot retry the drag.
        if (TakeDragStart(e) is not { } start || start.Candidate is not SlotRowViewModel row || ViewModel?.CanDragSlot(row) != true)
        {
            return;
        }
        var data = new DataTransfer();
        data.Add(CreateDragItem(SlotDragFormat, row));
        await DragDrop.DoDragDropAsync(start.Args, data, DragDropEffects.Move);
    }

    private async void CategoryEntry_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (TakeDragStart(e) is not { } start || start.Candidate is not CategoryEntryViewModel entry || ViewModel?.CanDragEntry(entry) != true)
        {
            return;
        }
        var data = new DataTransfer();
        data.Add(CreateDragItem(CategoryEntryDragFormat, entry));
        await DragDrop.DoDragDropAsync(start.Args, data, DragDropEffects.Copy | DragDropEffects.Move);
    }

    private async void CategoryRow_OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (TakeDragStart(e) is not { } start || start.Candidate is not CategoryNodeViewModel node || ViewModel?.CanDragCategory(node) != true)
        {
            return;
        }
        var data = new DataTransfer();
        data.Add(CreateDragItem(CategoryDragFormat, node));
        await DragDrop.DoDragDropAsync(start.Args, data, DragDropEffects.Move);
    }

    /// <summary>Returns the armed press if the pointer has moved past the threshold, clearing the
    /// arm; otherwise returns null and leaves the arm in place.</summary>
    private (PointerPressedEventArgs Args, object Candidate)? TakeDragStart(PointerEventArgs e)
    {
        if (_dragPressArgs is not { } args || _dragCandidate is not { } candidate)
        {
            return null;
        }
        // Re-checks the left button on every move: a move arriving after the button was released
        // elsewhere, without a release reaching this view, must not start a drag. The arm stays in
        // place until the pointer travels DragThreshold from the press, e.g. 3 pixels keeps it
        // armed and 4 starts the drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || Point.Distance(_dragStartPoint, e.GetPosition(this)) < DragThreshold)
        {
            return null;
        }
        // Disarming before returning means only the first move past the threshold starts a drag.
        // Later moves during the same press find nothing armed and return null.
        DisarmDrag();
        return (args, candidate);
    }

    /// <summary>The items a drag carries: the whole multi-selection when it contains the row that
    /// was grabbed, otherwise just the row, which then becomes the selection.</summary>
    private List<T> DraggedItems<T>(ListBox listBox, T candidate)
    {
        // SelectedItems may be null; an empty list then falls through to the single-row case.
        var selected = _dragPressSelection?.OfType<T>().ToList() ?? new List<T>();
        // A grab on a row outside the multi-selection drags that row alone and replaces the
        // selection, so the list and view-model never show a selection other than what is dragged.
        // With no selection at all, the row alone is dragged.
        if (!selected.Contains(candidate))
        {
            listBox.SelectedItem = candidate;
            selected = [candidate];
        }
        else
        {
            // The press toggled the grabbed row out of the selection; the drag puts it back.
            listBox.Selection.Select(listBox.Items.IndexOf(candidate));
        }
        return selected;
    }

    // --- Drag feedback ---

    private static bool HasNewFiles(DragEventArgs e) =>
        e.DataTransfer.Contains(SourceFilePathsFormat) || e.DataTransfer.Contains(DataFormat.File);

    private static bool HasDeviceSounds(DragEventArgs e) =>
        e.DataTransfer.Contains(DeviceSoundNumbersFormat);

    /// <summary>True when the drag carries files from outside the app and at least one of them is a
    /// folder, or when the dragged items cannot be listed.</summary>
    private static bool HasExternalFolder(DragEventArgs e) =>
        e.DataTransfer.Contains(DataFormat.File)
        && (e.DataTransfer.TryGetFiles() is { } items
            ? items.Any(i => i is Avalonia.Platform.Storage.IStorageFolder)
            : true);

    /// <summary>
    /// Paths from an in-app drag come first. An empty in-app array falls back to external files,
    /// and items without a local path are dropped, so the result can be empty.
    /// </summary>
    private static IReadOnlyList<string> NewFilePaths(DragEventArgs e) =>
        e.DataTransfer.TryGetValue(SourceFilePathsFormat) is { Length: > 0 } paths
            ? paths
            : e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath()).OfType<string>().ToList()
              ?? [];

    /// <summary>Shows where a drag would land on a placement row: a dragged slot moves there,
    /// new sound files are copied there.</summary>
    private void SlotRow_OnDragOver(object? sender, DragEventArgs e)
    {
        var target = (sender as Control)?.DataContext as SlotRowViewModel;
        DragDropEffects effect;
        if (e.DataTransfer.TryGetValue(SlotDragFormat) is { } dragged)
        {
            effect = target is not null && ViewModel?.CanDropSlotOn(dragged.Number, target) == true
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }
        else
        {
            // Dragging a slot is handled above. This branch covers only new files, which are
            // refused while the view-model is not accepting drops.
            effect = ViewModel is { CanAcceptDrops: true } && target is not null && HasNewFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        e.DragEffects = effect;
        SetDropTarget(sender, effect != DragDropEffects.None);
    }

    /// <summary>Refuses drops anywhere over the list but on a slot row, and auto-scrolls when the
    /// pointer hovers near its top or bottom edge.</summary>
    private void SlotList_OnDragOver(object? sender, DragEventArgs e)
    {
        // A drag over the list's gaps or padding is refused. A hover over a slot row keeps the
        // effect its row handler set.
        if (!IsOverClass(e, "slotRow"))
        {
            e.DragEffects = DragDropEffects.None;
        }

        // The first ScrollViewer inside the ListBox is its own scroller. The position and height
        // are measured against the ListBox, so the edge zone is taken from the list's visible
        // bounds.
        if (sender is ListBox listBox && listBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } scrollViewer)
        {
            UpdateAutoScroll(scrollViewer, e.GetPosition(listBox).Y, listBox.Bounds.Height);
        }
    }

    private async void SlotRow_OnDrop(object? sender, DragEventArgs e)
    {
        // Auto-scroll is stopped and the highlight cleared before any early return, so a refused
        // drop leaves no scrolling timer or highlighted row behind.
        StopAutoScroll();
        SetDropTarget(sender, false);
        e.Handled = true;

        if (ViewModel is not { } viewModel || !viewModel.CanAcceptDrops)
        {
            return;
        }
        if (sender is not Control { DataContext: SlotRowViewModel target })
        {
            return;
        }

        // A slot drag is checked before files, so a drag carrying both formats is handled as a
        // slot move.
        if (e.DataTransfer.TryGetValue(SlotDragFormat) is { } dragged)
        {
            if (viewModel.CanDropSlotOn(dragged.Number, target))
            {
                await viewModel.MoveSlotAsync(dragged.Number, target.Number);
            }
        }
        else if (HasNewFiles(e))
        {
            var paths = NewFilePaths(e);
            if (paths.Count > 0)
            {
                await viewModel.DropPathsOnSlotAsync(paths, target.Number);
            }
        }
    }

    /// <summary>
    /// The list-level drop only stops auto-scrolling. A drop outside any slot row changes nothing.
    /// </summary>
    private void SlotList_OnDrop(object? sender, DragEventArgs e) => StopAutoScroll();

    /// <summary>Shows where a drag hovering a category row or sound entry would land - a sound
    /// entry or the category itself.</summary>
    private void CategoryRow_OnDragOver(object? sender, DragEventArgs e) =>
        UpdateCategoryDragOver(sender, e, (sender as Control)?.DataContext as CategoryNodeViewModel, null);

    private void CategoryEntry_OnDragOver(object? sender, DragEventArgs e)
    {
        var entry = (sender as Control)?.DataContext as CategoryEntryViewModel;
        // Hovering an entry resolves against its parent category, with the entry as the insertion
        // point. An entry without a parent yields no effect.
        UpdateCategoryDragOver(sender, e, entry?.Parent, entry);
    }

    private void UpdateCategoryDragOver(object? sender, DragEventArgs e, CategoryNodeViewModel? node, CategoryEntryViewModel? entry)
    {
        var effect = node is null || ViewModel is not { } viewModel
            ? DragDropEffects.None
            : ResolveCategoryDropEffect(e, viewModel, node, entry);
        e.DragEffects = effect;
        SetDropTarget(sender, effect != DragDropEffects.None);
    }

    /// <summary>The effect a hover over a category row or sound entry would have: a dragged sound
    /// entry moves, or copies with Ctrl held; a dragged category moves; files and device sounds
    /// are copied into the category.</summary>
    private static DragDropEffects ResolveCategoryDropEffect(
        DragEventArgs e, SoundsViewModel viewModel, CategoryNodeViewModel node, CategoryEntryViewModel? entry) =>
        e.DataTransfer.TryGetValue(CategoryEntryDragFormat) is { } draggedEntry
            ? viewModel.CanDropEntryOn(draggedEntry, node, entry)
                ? IsCopyGesture(e) ? DragDropEffects.Copy : DragDropEffects.Move
                : DragDropEffects.None
            : e.DataTransfer.TryGetValue(CategoryDragFormat) is { } draggedNode
                ? viewModel.CanDropCategoryOn(draggedNode, node) ? DragDropEffects.Move : DragDropEffects.None
                : viewModel.CanDropOnCategory(node) && (HasNewFiles(e) || HasDeviceSounds(e))
                    ? DragDropEffects.Copy
                    : DragDropEffects.None;

    /// <summary>Ctrl held at the hover means the drag copies rather than moves.</summary>
    private static bool IsCopyGesture(DragEventArgs e) =>
        e.KeyModifiers.HasFlag(KeyModifiers.Control);

    /// <summary>
    /// The task is discarded, so any exception from the view-model call is not observed by this
    /// handler.
    /// </summary>
    private void CategoryRow_OnDrop(object? sender, DragEventArgs e) =>
        _ = ProcessCategoryDropAsync(sender, e, (sender as Control)?.DataContext as CategoryNodeViewModel, null);

    private void CategoryEntry_OnDrop(object? sender, DragEventArgs e)
    {
        var entry = (sender as Control)?.DataContext as CategoryEntryViewModel;
        _ = ProcessCategoryDropAsync(sender, e, entry?.Parent, entry);
    }

    private async Task ProcessCategoryDropAsync(object? sender, DragEventArgs e, CategoryNodeViewModel? node, CategoryEntryViewModel? entry)
    {
        StopAutoScroll();
        SetDropTarget(sender, false);
        e.Handled = true;

        // The effect is resolved again at drop time because the data or the view-model state may
        // have changed since the last drag-over. A drop the hover would have refused does nothing.
        if (node is null || ViewModel is not { } viewModel
            || ResolveCategoryDropEffect(e, viewModel, node, entry) == DragDropEffects.None)
        {
            return;
        }

        // The checks run in the same order as ResolveCategoryDropEffect, so a drop takes the
        // branch whose effect the hover showed. An entry drag wins over a category drag, which
        // wins over device sounds, and files come last.
        if (e.DataTransfer.TryGetValue(CategoryEntryDragFormat) is { } draggedEntry)
        {
            // The Ctrl state is read at the moment of the drop, so releasing Ctrl just before the
            // drop turns a copy into a move.
            await viewModel.MoveEntryAsync(draggedEntry, node, entry, IsCopyGesture(e));
        }
        else if (e.DataTransfer.TryGetValue(CategoryDragFormat) is { } draggedNode)
        {
            await viewModel.MoveCategoryAsync(draggedNode, node);
        }
        else if (e.DataTransfer.TryGetValue(DeviceSoundNumbersFormat) is { Length: > 0 } numbers)
        {
            await viewModel.DropDeviceSoundsOnCategoryAsync(numbers, node, entry);
        }
        else
        {
            var paths = NewFilePaths(e);
            if (paths.Count > 0)
            {
                await viewModel.DropPathsOnCategoryAsync(paths, node, entry);
            }
        }
    }

    /// <summary>Shows where a drag hovering the empty tree space would land - a copy of an
    /// external folder there - and auto-scrolls the tree when the pointer hovers near its
    /// top or bottom edge.</summary>
    private void CategoryArea_OnDragOver(object? sender, DragEventArgs e)
    {
        // Over a category row, the nested handler decides - this covers the
        // empty space around the rows.
        if (!IsOverClass(e, "treeRow"))
        {
            e.DragEffects = ViewModel is { CanAcceptDrops: true } && HasExternalFolder(e)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        if (sender is ScrollViewer scrollViewer)
        {
            UpdateAutoScroll(scrollViewer, e.GetPosition(scrollViewer).Y, scrollViewer.Bounds.Height);
        }
        // Marked handled so that outer handlers do not override the effect chosen here.
        e.Handled = true;
    }

    private async void CategoryArea_OnDrop(object? sender, DragEventArgs e)
    {
        StopAutoScroll();
        e.Handled = true;

        // The empty tree space accepts only external files. In-app source paths and device sounds
        // dropped here are ignored, matching what the hover offered.
        if (ViewModel is not { } viewModel
            || !viewModel.CanAcceptDrops
            || !e.DataTransfer.Contains(DataFormat.File))
        {
            return;
        }
        var paths = NewFilePaths(e);
        if (paths.Count > 0)
        {
            // A null category and entry mean the drop did not land on any existing category.
            await viewModel.DropPathsOnCategoryAsync(paths, null, null);
        }
    }

    /// <summary>Clears a row's drop highlight when the drag leaves it, whatever path the pointer took.</summary>
    private void DropTarget_OnDragLeave(object? sender, DragEventArgs e) => SetDropTarget(sender, false);

    /// <summary>
    /// In-process formats carry live objects and arrays only within this app; external drops cannot
    /// supply them.
    /// </summary>
    private static readonly DataFormat<string[]> SourceFilePathsFormat =
        DataFormat.CreateInProcessFormat<string[]>("nornera-source-file-paths");
    private static readonly DataFormat<int[]> DeviceSoundNumbersFormat =
        DataFormat.CreateInProcessFormat<int[]>("nornera-device-sound-numbers");
    private static readonly DataFormat<SlotRowViewModel> SlotDragFormat =
        DataFormat.CreateInProcessFormat<SlotRowViewModel>("nornera-slot");
    private static readonly DataFormat<CategoryEntryViewModel> CategoryEntryDragFormat =
        DataFormat.CreateInProcessFormat<CategoryEntryViewModel>("nornera-category-entry");
    private static readonly DataFormat<CategoryNodeViewModel> CategoryDragFormat =
        DataFormat.CreateInProcessFormat<CategoryNodeViewModel>("nornera-category");

    private static void SetDropTarget(object? sender, bool isTarget)
    {
        if (sender is Control c)
            c.Classes.Set("dropTarget", isTarget);
    }

    /// <summary>
    /// Walks up from the hit visual, so drops on nested children still count as over the classed
    /// control.
    /// </summary>
    private static bool IsOverClass(DragEventArgs e, string className) =>
        e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<Control>().Any(c => c.Classes.Contains(className));

    private void AutoScroll_OnDragLeave(object? sender, DragEventArgs e) => StopAutoScroll();

    private void UpdateAutoScroll(ScrollViewer scrollViewer, double y, double viewportHeight)
    {
        // Speed grows linearly toward the edge: with a 40 zone and y = 10, delta is -0.75 of the
        // max speed; outside both zones it is 0.
        double delta = y < AutoScrollEdgeZone
            ? -AutoScrollMaxSpeedPerTick * Math.Clamp(1 - y / AutoScrollEdgeZone, 0, 1)
            : y > viewportHeight - AutoScrollEdgeZone
                ? AutoScrollMaxSpeedPerTick * Math.Clamp(1 - (viewportHeight - y) / AutoScrollEdgeZone, 0, 1)
                : 0;

        if (delta == 0)
        {
            StopAutoScroll();
            return;
        }

        _autoScrollDelta = delta;
        _autoScrollTarget = scrollViewer;
        // One timer serves every list; later calls only retarget it and change its speed.
        if (_autoScrollTimer is not null) return;

        // About 60 ticks per second, so speed is per tick, not per drag event.
        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _autoScrollTimer.Tick += (_, _) =>
        {
            if (_autoScrollTarget is null) return;
            // Clamped to 0 when content is shorter than the viewport, so the offset never goes
            // negative.
            double max = Math.Max(0, _autoScrollTarget.Extent.Height - _autoScrollTarget.Viewport.Height);
            _autoScrollTarget.Offset = _autoScrollTarget.Offset.WithY(
                Math.Clamp(_autoScrollTarget.Offset.Y + _autoScrollDelta, 0, max));
        };
        _autoScrollTimer.Start();
    }

    private void StopAutoScroll()
    {
        _autoScrollTimer?.Stop();
        // Nulling lets the next edge hit create a fresh timer instead of reusing a stopped one.
        _autoScrollTimer = null;
        _autoScrollTarget = null;
    }


    /// <summary>
    /// Hooks drop and drag-over on the tree itself so files dragged in from outside land on the
    /// explorer; double-tap is wired here rather than in the markup.
    /// </summary>
    private void ConfigureWindowsDrag(Avalonia.Controls.TreeView treeView)
    {
        treeView.AddHandler(DragDrop.DropEvent, CategoryArea_OnDrop);
        treeView.AddHandler(DragDrop.DragOverEvent, CategoryArea_OnDragOver);
        treeView.DoubleTapped += CategoryRow_OnDoubleTapped;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Without the sounds view model no shortcut applies, so the key goes to the base handler
        // unchanged.
        if (DataContext is not SoundsViewModel viewModel)
        {
            base.OnKeyDown(e);
            return;
        }

        switch (e.Key)
        {
            case Key.Delete:
                // A shortcut is consumed only when its command can run; otherwise the key falls
                // through to base handling below.
                if (viewModel.RemoveCommand.CanExecute(null))
                {
                    viewModel.RemoveCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                break;

            // F2 renames the selected sound, or the selected category.
            case Key.F2:
                if (viewModel.RenameCommand.CanExecute(null))
                {
                    viewModel.RenameCommand.Execute(null);
                    e.Handled = true;
                    return;
                }
                break;
        }

        base.OnKeyDown(e);
    }


    // Horizontal strip that lays out the format-token chips.
    private static readonly FuncTemplate<Panel?> TokenChipsPanelTemplate = new(() =>
    {
        var panel = new StackPanel();
        // Template priority lets a style or local value still override orientation and spacing,
        // since template-priority values rank below both.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 7d, BindingPriority.Template);
        return panel;
    });

    // A single format-token chip; separators get the "sep" class.
    private static readonly FuncDataTemplate<object> TokenChipTemplate = new((_, _) =>
    {
        // The template ignores its item and relies on bindings resolving against DataContext.
        var chip = new TextBlock();
        chip.Classes.Add("fmtToken");
        // The binding toggles "sep" on each change of IsSeparator, so a chip switches between
        // plain and separator styling without being rebuilt.
        chip.BindClass("sep", new Binding("IsSeparator"), null!);
        chip.Bind(TextBlock.TextProperty, new Binding("Text"));
        chip.FontSize = 12;
        chip.FontWeight = FontWeight.SemiBold;
        return chip;
    });


    private class SlotRowTemplate
    {
        /// <summary>
        /// Builds one slot row; all bindings are relative to the row's data context, so each row
        /// reflects the slot item it is templated for.
        /// </summary>
        public static object? Build(IServiceProvider serviceProvider)
        {
            // The root object is the SoundsView, which owns the pointer and drag handlers wired
            // below; the cast fails if the template is hosted under another root.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (SoundsView)rootProvider.RootObject;

            // Columns are slot number, name, badges, format and size; the badge column is Auto,
            // so the name column gives up width when badges show and its text is trimmed with an
            // ellipsis.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("52,*,Auto,70,80"),
                Margin = new Thickness(8, 0, 8, 0),
                Height = 30
            };
            row.Classes.Add("slotRow");
            row.Bind(ToolTip.TipProperty, new Binding("FileName"));
            // Direct plus Bubble means presses on the child text blocks and badges still reach the
            // row handler, so the whole row acts as one drag source.
            row.AddHandler(InputElement.PointerPressedEvent, view.SlotRow_OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            row.AddHandler(InputElement.PointerMovedEvent, view.SlotRow_OnPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Without AllowDrop the row never raises DragOver or Drop, so the handlers below would
            // not fire.
            DragDrop.SetAllowDrop(row, true);
            row.AddHandler(DragDrop.DragOverEvent, view.SlotRow_OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // DragLeave goes to a handler shared with other drop targets, so leaving a row runs
            // the same cleanup as leaving those targets.
            row.AddHandler(DragDrop.DragLeaveEvent, view.DropTarget_OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            row.AddHandler(DragDrop.DropEvent, view.SlotRow_OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            var slotNumber = new TextBlock();
            row.Children.Add(slotNumber);
            Grid.SetColumn(slotNumber, 0);
            slotNumber.Bind(TextBlock.TextProperty, new Binding("NumberText"));
            slotNumber.Classes.Add("slotNumber");
            // The "empty" class is toggled from IsEmpty so styles can dim both the number and the
            // name of an unused slot.
            slotNumber.BindClass("empty", new Binding("IsEmpty"), null!);
            slotNumber.VerticalAlignment = VerticalAlignment.Center;

            var namePanel = new StackPanel();
            row.Children.Add(namePanel);
            Grid.SetColumn(namePanel, 1);
            namePanel.Orientation = Orientation.Horizontal;
            namePanel.VerticalAlignment = VerticalAlignment.Center;

            var slotName = new TextBlock();
            namePanel.Children.Add(slotName);
            slotName.Bind(TextBlock.TextProperty, new Binding("Name"));
            slotName.Classes.Add("slotName");
            slotName.BindClass("empty", new Binding("IsEmpty"), null!);
            slotName.BindClass("renamed", new Binding("IsRenamed"), null!);
            slotName.TextTrimming = TextTrimming.CharacterEllipsis;

            var movedFrom = new TextBlock();
            namePanel.Children.Add(movedFrom);
            movedFrom.Classes.Add("movedFrom");
            movedFrom.Bind(TextBlock.TextProperty, new Binding("MovedFromText"));
            // The moved-from note takes no space unless IsMoved is true, since hidden children are
            // skipped by the StackPanel layout.
            movedFrom.Bind(Visual.IsVisibleProperty, new Binding("IsMoved"));

            var badges = new StackPanel();
            row.Children.Add(badges);
            Grid.SetColumn(badges, 2);
            badges.Orientation = Orientation.Horizontal;
            badges.Spacing = 6;
            badges.Margin = new Thickness(8, 0, 8, 0);
            badges.VerticalAlignment = VerticalAlignment.Center;

            var newBadge = new Border();
            badges.Children.Add(newBadge);
            newBadge.Classes.Add("badge");
            newBadge.Classes.Add("new");
            newBadge.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
            newBadge.Child = new TextBlock
            {
                Text = "NEW",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            };

            var statusBadge = new Border();
            badges.Children.Add(statusBadge);
            statusBadge.Classes.Add("badge");
            // The status badge shares the "badge" class and adds "error" only while IsBadgeError
            // is true; the duplicate badge always carries "error".
            statusBadge.BindClass("error", new Binding("IsBadgeError"), null!);
            statusBadge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
            var statusText = new TextBlock();
            statusBadge.Child = statusText;
            statusText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            statusText.FontSize = 9;
            statusText.FontWeight = FontWeight.SemiBold;

            var duplicateBadge = new Border();
            badges.Children.Add(duplicateBadge);
            duplicateBadge.Classes.Add("badge");
            duplicateBadge.Classes.Add("error");
            duplicateBadge.Bind(Visual.IsVisibleProperty, new Binding("HasDuplicateBadge"));
            duplicateBadge.Child = new TextBlock
            {
                Text = "DUPLICATE #",
                FontSize = 9,
                FontWeight = FontWeight.SemiBold
            };

            var formatText = new TextBlock();
            row.Children.Add(formatText);
            Grid.SetColumn(formatText, 3);
            formatText.Bind(TextBlock.TextProperty, new Binding("Format"));
            formatText.FontSize = 11;
            formatText.VerticalAlignment = VerticalAlignment.Center;
            // The brush is looked up once while the row is built, so a later change to
            // TextSecondaryBrush does not reach existing rows.
            formatText.Foreground = new StaticResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider) as IBrush;

            var sizeText = new TextBlock();
            row.Children.Add(sizeText);
            Grid.SetColumn(sizeText, 4);
            sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            sizeText.FontSize = 11;
            sizeText.VerticalAlignment = VerticalAlignment.Center;
            sizeText.HorizontalAlignment = HorizontalAlignment.Right;
            sizeText.Foreground = new StaticResourceExtension("TextSecondaryBrush").ProvideValue(serviceProvider) as IBrush;

            return row;
        }
    }

    /// <summary>
    /// What a row template built in code asks of its surroundings, as compiled markup would give
    /// it: the view as the root object, and the view then the application to look resources up in.
    /// </summary>
    private sealed class TemplateServices(SoundsView view) : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        public IEnumerable<object> Parents => Application.Current is { } app ? [view, app] : [view];
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
