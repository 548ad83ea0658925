/*
 * Keeps the app's single view of the connected device: the last scanned snapshot, the editable
 * layout built from it, and the busy, error and save-message state the UI shows. Detection events
 * drive it, since a connect starts LoadAsync and a disconnect clears everything. LoadAsync reads
 * and scans on a worker thread and applies the result only if the same device is still current.
 * SaveAsync turns the layout into a plan, asks for confirmation, runs it with progress on a worker
 * thread, and then re-scans. Each state change raises StateChanged so listeners re-read the
 * properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorneRa.Core.Editing;
using NorneRa.Core.Scanning;

namespace NorneRa.App.Services;

/// <summary>
/// The one place the whole app agrees on what the device looks like right now.
/// </summary>
public sealed class DeviceSession : IDeviceSession
{
    private readonly IDeviceDetectionService _detection;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Optional; when null, SaveAsync adds no extra note to the save message.
    /// </summary>
    private readonly ITx1000UpdateService? _tx1000;

    public DeviceSession(IDeviceDetectionService detection, IDialogService dialogs, ITx1000UpdateService? tx1000 = null)
    {
        _detection = detection;
        _dialogs = dialogs;
        _tx1000 = tx1000;

        // The task is discarded; LoadAsync turns read and access failures into ScanError itself.
        _detection.DeviceConnected += (_, _) => _ = LoadAsync();
        _detection.DeviceDisconnected += (_, _) => Clear();
    }

    /// <summary>
    /// Snapshot is what the last scan read, and Layout is the editable model built from it. Layout
    /// is null when DeviceLayout.TryCreate refuses, and its reason goes to EditBlockedReason.
    /// </summary>
    public DeviceSnapshot? Snapshot { get; private set; }
    public DeviceLayout? Layout { get; private set; }

    public bool IsDeviceConnected { get; private set; }
    /// <summary>
    /// Read live from detection rather than cached, so it can differ from what Snapshot describes.
    /// </summary>
    public string? DeviceRootPath => _detection.CurrentDevice?.RootPath;

    public bool IsScanning { get; private set; }
    public string? ScanError { get; private set; }
    public string? EditBlockedReason { get; private set; }

    public bool IsSaving { get; private set; }
    public double SaveProgressPercent { get; private set; }
    public string SaveProgressText { get; private set; } = "";

    public string? LastSaveMessage { get; private set; }

    public bool IsDirty => Layout?.IsDirty ?? false;

    public event EventHandler? StateChanged;
    public event EventHandler? Loaded;
    public event EventHandler? Cleared;
    /// <summary>
    /// Carries the object passed to NotifyEdited, so a listener can tell whether it made the change
    /// itself.
    /// </summary>
    public event Action<object?>? Edited;

    // ---------------------------------------------------------------- scan

    public async Task LoadAsync()
    {
        var device = _detection.CurrentDevice;
        // With no device there is nothing to scan, so the session resets as if the device were
        // unplugged.
        if (device is null)
        {
            Clear();
            return;
        }

        IsDeviceConnected = true;
        IsScanning = true;
        ScanError = null;
        // Raised before the await so the UI can show scanning while the worker thread runs.
        StateChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            // The captured device is compared after the await, so a scan that finishes after a
            // swap or unplug is dropped.
            var snapshot = await Task.Run(() =>
                DeviceScanner.Scan(device.Profile, DeviceContentsReader.Read(device.Profile, device.RootPath)));

            // A device unplugged or replaced during the scan is not shown again.
            if (_detection.CurrentDevice == device) Apply(snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become ScanError; other exceptions leave LoadAsync. The
            // previous Snapshot and Layout stay as they were.
            ScanError = $"Couldn't read the device: {ex.Message}";
        }
        finally
        {
            // Runs whether the scan succeeded, failed or threw, so IsScanning cannot stay set.
            IsScanning = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Rebuilding Layout from the snapshot drops every unsaved edit. DiscardAsync and the
    /// empty-plan branch of SaveAsync depend on that. Loaded fires before StateChanged.
    /// </summary>
    private void Apply(DeviceSnapshot snapshot)
    {
        Snapshot = snapshot;
        Layout = DeviceLayout.TryCreate(snapshot, out var blocked);
        EditBlockedReason = blocked;
        Loaded?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cleared fires before StateChanged, so listeners drop their own device state first.
    /// </summary>
    private void Clear()
    {
        Snapshot = null;
        Layout = null;
        IsDeviceConnected = false;
        ScanError = null;
        EditBlockedReason = null;
        LastSaveMessage = null;

        Cleared?.Invoke(this, EventArgs.Empty);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task RescanAsync()
    {
        // A rescan is ignored while a scan or save is running.
        if (IsScanning || IsSaving) return;

        // The user is asked only when there are edits to lose; declining leaves them in place.
        if (IsDirty
            && !await _dialogs.ShowConfirmAsync("Discard changes?",
                "You have unsaved changes. Rescanning re-reads the device and discards them.",
                "Discard and rescan", destructive: true))
            return;

        await LoadAsync();
    }

    // ---------------------------------------------------------------- busy

    public IDisposable BeginWrite(string status)
    {
        // Busy state for writes done outside SaveAsync. Callers update it through
        // ReportWriteProgress and end it by disposing the returned scope.
        IsSaving = true;
        SaveProgressPercent = 0;
        SaveProgressText = status;
        StateChanged?.Invoke(this, EventArgs.Empty);

        return new WriteScope(this);
    }

    public void ReportWriteProgress(double percent, string status)
    {
        SaveProgressPercent = percent;
        SaveProgressText = status;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class WriteScope(DeviceSession session) : IDisposable
    {
        /// <summary>
        /// Makes Dispose idempotent, so a second Dispose raises no further StateChanged.
        /// </summary>
        private bool _ended;

        public void Dispose()
        {
            if (_ended) return;
            _ended = true;

            session.IsSaving = false;
            session.StateChanged?.Invoke(session, EventArgs.Empty);
        }
    }

    // ---------------------------------------------------------------- save

    public void NotifyEdited(object? source)
    {
        // An edit clears the old save message, because it no longer matches the layout.
        LastSaveMessage = null;
        Edited?.Invoke(source);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void DismissLastSaveMessage()
    {
        LastSaveMessage = null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task DiscardAsync()
    {
        // Apply rebuilds the layout from the unchanged snapshot, which undoes the edits.
        if (Snapshot is not { } snapshot) return;

        if (!await _dialogs.ShowConfirmAsync("Discard changes?",
                "Undo every change since the last save or scan?",
                "Discard changes", destructive: true))
            return;

        Apply(snapshot);
    }

    public async Task SaveAsync()
    {
        // The save needs a layout, a snapshot and a connected device; otherwise it returns
        // silently.
        if (Layout is not { } layout
            || Snapshot is not { } snapshot
            || _detection.CurrentDevice is not { } device)
            return;

        var plan = SavePlan.Build(layout);
        // An empty plan means the edits cancel out. Apply resets the layout so IsDirty reads
        // false.
        if (plan.IsEmpty)
        {
            await _dialogs.ShowAlertAsync("Nothing to save", "Your changes cancel each other out; the device already matches.");
            Apply(snapshot);
            return;
        }

        if (!await _dialogs.ShowConfirmAsync("Save to device", DescribePlan(layout, plan),
                $"Save to {layout.Profile.DisplayName}"))
            return;

        // Set only after confirmation, so cancelling leaves no busy state behind.
        IsSaving = true;
        SaveProgressPercent = 0;
        SaveProgressText = "Starting…";
        StateChanged?.Invoke(this, EventArgs.Empty);

        SaveResult result;
        try
        {
            // Progress<T> posts callbacks to the context it was created on, so updates from the
            // worker thread reach listeners there. For example, Done 3 of Total 12 gives 25, and
            // Total 0 gives 100.
            var progress = new Progress<SaveProgress>(p =>
            {
                SaveProgressPercent = p.Total == 0 ? 100 : 100.0 * p.Done / p.Total;
                SaveProgressText = p.Current;
                StateChanged?.Invoke(this, EventArgs.Empty);
            });

            // If this throws, the finally block still clears IsSaving, but the exception leaves
            // SaveAsync before the re-scan below.
            result = await Task.Run(() =>
            {
                var saved = SaveExecutor.Execute(layout.Profile, device.RootPath, plan, progress,
                    availableFreeBytes: device.FreeBytes);

                // A Mac leaves AppleDouble sidecars and other metadata on FAT sticks; they go here.
                NorneRa.Core.Devices.MacOsMetadataCleaner.Clean(device.RootPath);

                return saved;
            });
        }
        finally
        {
            // Cleared whether the save finished or threw, so the re-read below runs with it
            // cleared.
            IsSaving = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        if (result.Succeeded)
        {
            LastSaveMessage = $"Saved to the {layout.Profile.DisplayName}: {Summarize(plan)}.";

            // The note is appended only when the service exists and returns non-null text.
            if (_tx1000 is not null && await _tx1000.RecordAfterChangeAsync(device) is { } note)
                LastSaveMessage += " " + note;
        }
        else
        {
            // The title depends on whether the device was touched before the failure.
            await _dialogs.ShowAlertAsync(
                result.FailedBeforeWriting ? "Nothing was saved" : "Save stopped partway",
                DescribeFailure(result));
        }

        // Re-read whatever is on the device now: after a success it's the new state, after a
        // failure it's honest about where the device stopped.
        await LoadAsync();
    }

    // ---------------------------------------------------------------- plan text

    private static string Plural(int count, string noun) =>
        count == 1 ? $"1 {noun}" : $"{count} {noun}s";

    /// <summary>
    /// Two renames and one delete give "2 renamed or renumbered, 1 removed". With no parts, it
    /// returns "no changes".
    /// </summary>
    private static string Summarize(SavePlan plan)
    {
        var parts = new List<string>();
        if (plan.Renames.Count > 0) parts.Add($"{plan.Renames.Count} renamed or renumbered");
        if (plan.Copies.Count > 0) parts.Add($"{plan.Copies.Count} added");
        if (plan.Deletes.Count > 0) parts.Add($"{plan.Deletes.Count} removed");
        if (plan.TextWrites.Count > 0) parts.Add($"{plan.TextWrites.Count} list file(s) updated");
        return parts.Count > 0 ? string.Join(", ", parts) : "no changes";
    }

    /// <summary>
    /// Only non-empty categories are listed. At most five deleted names are shown, with ", …" added
    /// when there are more. Each text write gets its own line, marked created or rewritten by
    /// MustBeNew.
    /// </summary>
    private static string DescribePlan(DeviceLayout layout, SavePlan plan)
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"This will change the {layout.Profile.DisplayName}:");

        if (plan.Renames.Count > 0)
            lines.AppendLine($"  • {Plural(plan.Renames.Count, "file")} renamed or renumbered");

        if (plan.Copies.Count > 0)
            lines.AppendLine($"  • {Plural(plan.Copies.Count, "new sound")} copied");

        if (plan.Deletes.Count > 0)
            lines.AppendLine($"  • {Plural(plan.Deletes.Count, "file")} deleted: {string.Join(", ", plan.Deletes.Take(5))}{(plan.Deletes.Count > 5 ? ", …" : "")}");

        foreach (var write in plan.TextWrites)
            lines.AppendLine($"  • \"{write.FileName}\" {(write.MustBeNew ? "created" : "rewritten")}");

        if (plan.Warnings.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("Please check:");
            foreach (var warning in plan.Warnings) lines.AppendLine($"  ⚠ {warning}");
        }

        lines.AppendLine();
        lines.Append("Don't disconnect the device until the save finishes.");

        return lines.ToString();
    }

    /// <summary>
    /// A failure before writing shows only the error. Otherwise the text lists the stopping step,
    /// the step counts and any files stranded under temporary names. It shows up to 20 unattempted
    /// steps, so 23 become 20 lines plus "… and 3 more".
    /// </summary>
    private static string DescribeFailure(SaveResult result)
    {
        var lines = new System.Text.StringBuilder();

        if (result.FailedBeforeWriting)
        {
            lines.AppendLine("The device wasn't changed.");
            lines.AppendLine();
            lines.Append(result.Error);
            return lines.ToString();
        }

        lines.AppendLine($"The save stopped at: {result.FailedStep?.Description}");
        lines.AppendLine($"Reason: {result.Error}");
        lines.AppendLine();
        lines.AppendLine($"Completed: {result.Completed.Count} step(s). Not attempted: {result.NotAttempted.Count} step(s). Nothing was undone.");

        if (result.Stranded.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("These files are on the device under a temporary name and should be renamed:");
            foreach (var stranded in result.Stranded)
                lines.AppendLine($"  • {stranded.TempName}  →  {stranded.IntendedName}");
        }

        if (result.NotAttempted.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("Not attempted:");
            foreach (var step in result.NotAttempted.Take(20)) lines.AppendLine($"  • {step.Description}");
            if (result.NotAttempted.Count > 20) lines.AppendLine($"  • … and {result.NotAttempted.Count - 20} more");
        }

        return lines.ToString();
    }
}
