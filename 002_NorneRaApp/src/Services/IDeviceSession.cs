/*
 * Contract for one device editing session. Read-only properties expose the snapshot, layout,
 * connection, scan, save progress and dirty state, and four events signal changes. Load, rescan,
 * save and discard run asynchronously, and other code reports its writes and edits through
 * BeginWrite, ReportWriteProgress and NotifyEdited.
 */
using System;
using System.Threading.Tasks;
using NorneRa.Core.Editing;
using NorneRa.Core.Scanning;

namespace NorneRa.App.Services;

public interface IDeviceSession
{
    DeviceSnapshot? Snapshot { get; }
    DeviceLayout? Layout { get; }
    bool IsDeviceConnected { get; }
    string? DeviceRootPath { get; }
    bool IsScanning { get; }
    string? ScanError { get; }
    string? EditBlockedReason { get; }
    bool IsSaving { get; }
    double SaveProgressPercent { get; }
    string? SaveProgressText { get; }
    string? LastSaveMessage { get; }
    bool IsDirty { get; }

    event EventHandler? StateChanged;
    event EventHandler? Loaded;
    event EventHandler? Cleared;
    event Action<object>? Edited;

    Task LoadAsync();
    Task RescanAsync();
    Task SaveAsync();
    Task DiscardAsync();
    /// <summary>
    /// The returned handle is IDisposable, so callers can wrap the write in a using block.
    /// </summary>
    IDisposable BeginWrite(string status);
    void ReportWriteProgress(double percent, string status);
    void NotifyEdited(object source);
    void DismissLastSaveMessage();
}
