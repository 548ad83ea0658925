using NorneRa.App.Services;
using NorneRa.Core.Printing;

namespace NorneRa.Tests.Sounds;

/// <summary>
/// Answers the dialogs a page asks for: confirms with <see cref="Confirm"/> (yes unless a test says no) after keeping the
/// <see cref="Question"/>, the folder picker with <see cref="Folder"/>,
/// a choice with <see cref="Choice"/>, a text input with <see cref="Text"/> (refused, as the real dialog does, when its check fails),
/// the label preview with print after keeping its <see cref="Sheet"/>, and keeps every alert and refusal in
/// <see cref="Messages"/>.
/// </summary>
internal sealed class TestDialogs : IDialogService
{
    public string? Folder { get; set; }
    public string? Text { get; set; }
    public bool Confirm { get; set; } = true;
    public int? Choice { get; set; }
    public List<string> Messages { get; } = [];
    public LabelSheet? Sheet { get; private set; }
    public string? Question { get; private set; }

    public Task<string?> ShowTextInputAsync(string title, string message, string confirmLabel, string? initialText = null,
        int maxLength = 0, Func<string, string?>? validate = null, string? watermark = null)
    {
        if (Text is not null && validate?.Invoke(Text) is { } refusal)
        {
            Messages.Add(refusal);
            return Task.FromResult<string?>(null);
        }
        return Task.FromResult(Text);
    }

    public Task<bool> ShowConfirmAsync(string title, string message, string confirmLabel, bool destructive = false)
    {
        Question = message;
        return Task.FromResult(Confirm);
    }

    public Task ShowAlertAsync(string title, string message)
    {
        Messages.Add(message);
        return Task.CompletedTask;
    }

    public Task<string?> PickFolderAsync(string title, string? startFolderPath = null) => Task.FromResult(Folder);

    public Task<int?> ShowChoiceAsync(string title, string message, IReadOnlyList<string> options, string confirmLabel,
        int? selectedIndex = null, bool searchable = false) => Task.FromResult(Choice);

    public Task<bool> ShowLabelPreviewAsync(LabelSheet sheet)
    {
        Sheet = sheet;
        return Task.FromResult(true);
    }
}
