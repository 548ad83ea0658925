using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorneRa.App.ViewModels;
namespace NorneRa.App.Views;

public partial class SoundsView : UserControl
{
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
}
