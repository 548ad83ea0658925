/*
 * Shows modal dialogs over the main window of the classic desktop lifetime and returns their
 * results as tasks. Each method resolves the owner window first. Without one it shows nothing and
 * returns a fallback: null, false, or a completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

using NorneRa.App.Views;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Re-read on every call, so it follows whichever window is the main window at that moment.
    /// </summary>
    private static Window? Owner =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public Task<string?> ShowTextInputAsync(
        string title,
        string message,
        string confirmLabel,
        string? initialText = null,
        int maxLength = 0,
        Func<string, string?>? validate = null,
        string? watermark = null)
    {
        var owner = Owner;
        if (owner is null)
            return Task.FromResult<string?>(null);

        var dialog = new TextInputDialog();
        dialog.Configure(title, message, confirmLabel, initialText, maxLength, validate, watermark);

        return dialog.ShowDialog<string?>(owner);
    }

    public Task<int?> ShowChoiceAsync(string title,
        string message,
        IReadOnlyList<string> options,
        string confirmLabel,
        int? selectedIndex = null,
        bool searchable = false)
    {
        var owner = Owner;
        if (owner is null)
            return Task.FromResult<int?>(null);

        var dialog = new ChoiceDialog();
        dialog.Configure(title, message, options, confirmLabel, selectedIndex, searchable);

        return dialog.ShowDialog<int?>(owner);
    }

    public async Task<bool> ShowConfirmAsync(string title, string message, string confirmLabel, bool destructive = false)
    {
        var owner = Owner;
        // No owner counts as declining, so callers skip whatever they were about to confirm.
        if (owner is null)
            return false;

        var dialog = new ConfirmDialog();
        dialog.Configure(title, message, confirmLabel, destructive);

        return await dialog.ShowDialog<bool>(owner);
    }

    public async Task ShowAlertAsync(string title, string message)
    {
        var owner = Owner;
        if (owner is null)
            return;

        var dialog = new AlertDialog();
        dialog.Configure(title, message);

        await dialog.ShowDialog(owner);
    }

    public async Task<bool> ShowLabelPreviewAsync(LabelSheet sheet)
    {
        var owner = Owner;
        if (owner is null) return false;

        var dialog = new LabelPreviewDialog();
        dialog.Configure(sheet);

        return await dialog.ShowDialog<bool>(owner);
    }

    public async Task<string?> PickFolderAsync(string title, string? startFolderPath = null)
    {
        var storage = Owner?.StorageProvider;
        if (storage is null)
            return null;

        IStorageFolder? startLocation = null;
        // A start folder that no longer exists is ignored, and the picker opens at its default
        // location.
        if (startFolderPath is not null && Directory.Exists(startFolderPath))
            startLocation = await storage.TryGetFolderFromPathAsync(new Uri(startFolderPath));

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        };

        var result = await storage.OpenFolderPickerAsync(options);
        // With AllowMultiple off, only the first entry matters. The result is null when the user
        // cancels or the folder has no local path.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }
}
