/*
 * Stops the main window from closing while the view model reports a device write, a backup or
 * restore, or unsaved changes. Each blocking case cancels the close before awaiting a dialog. If
 * the user agrees to discard changes, a flag is set and Close runs again so the second pass goes
 * through.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorneRa.App.Services;
using NorneRa.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace NorneRa.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only after the user agrees to discard, so the re-raised Closing passes straight through.
    /// </summary>
    private bool _allowClose;

    public MainWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
        // Dispose the view model on any close path.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose)
            return;
        if (DataContext is not MainWindowViewModel vm)
            return;

        var dialogs = App.Services.GetRequiredService<IDialogService>();

        // Never close mid-write: a save or restore is still copying files to the device.
        if (vm.IsSaving)
        {
            e.Cancel = true;
            await dialogs.ShowAlertAsync(
                "Writing to the device",
                "Something is being written to the device (a save or a restore). Wait for it to finish before closing.");
            return;
        }

        if (vm.IsBackupOrRestoreInProgress)
        {
            e.Cancel = true;
            await dialogs.ShowAlertAsync(
                "Backup in progress",
                "A backup is copying files from the device. Wait for it to finish, or cancel it, before closing.");
            return;
        }

        if (!vm.HasUnsavedChanges)
            return; // nothing pending – close straight away

        // Cancel must be set before the first await, because the caller reads it as soon as the
        // handler yields.
        e.Cancel = true;
        var ok = await dialogs.ShowConfirmAsync(
            "Unsaved changes",
            "You have changes that haven't been saved to the device. Close anyway and discard them?",
            "Discard and close",
            destructive: true);

        if (ok)
        {
            _allowClose = true;
            // This raises Closing again, and _allowClose makes that pass return early.
            Close();
        }
    }
}
