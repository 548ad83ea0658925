/*
 * Contract for modal dialogs that return results asynchronously: text input, choice, confirm,
 * alert, folder picking and label preview.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorneRa.Core.Printing;

namespace NorneRa.App.Services;

public interface IDialogService
{
    /// <summary>
    /// The nullable return means callers must handle getting no text back.
    /// </summary>
    Task<string?> ShowTextInputAsync(string title, string message, string confirmLabel, string? initialText = null, int maxLength = 0, Func<string, string?>? validate = null, string? watermark = null);
    /// <summary>
    /// The result is a nullable index into options, so having no selection is a possible outcome.
    /// </summary>
    Task<int?> ShowChoiceAsync(string title, string message, IReadOnlyList<string> options, string confirmLabel, int? selectedIndex = null, bool searchable = false);
    Task<bool> ShowConfirmAsync(string title, string message, string confirmLabel, bool destructive = false);
    Task ShowAlertAsync(string title, string message);
    Task<string?> PickFolderAsync(string title, string? startFolderPath = null);
    Task<bool> ShowLabelPreviewAsync(LabelSheet sheet);
}
