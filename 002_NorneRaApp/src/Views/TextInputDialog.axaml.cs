using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Views;

/// <summary>
/// A themed single-line text input dialog with client-side validation.
///
/// <para>
/// Usage:
/// <code>
/// var dialog = new TextInputDialog();
/// dialog.Configure(
///     title: "New Folder",
///     description: "Enter a name for the new folder.",
///     confirmButtonText: "Create",
///     initialValue: "New Folder",
///     maxLength: 255,
///     validate: name => name.Length == 0 ? "Enter a name." : null);
/// var result = await dialog.ShowDialog&lt;string?&gt;(parentWindow);
/// </code>
/// </para>
/// </summary>
public partial class TextInputDialog : Window
{
    private Func<string, string?>? _validate;
    private string _placeholder = "Name";

    public TextInputDialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close(null);
        ConfirmButton.Click += (_, _) => TryConfirm();
        NameTextBox.KeyDown += OnNameTextBoxKeyDown;
        // Runs on open, after Configure has set the initial value, so selecting it lets typing
        // replace it.
        Opened += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Configures the dialog before <see cref="Window.ShowDialog{T}"/> is called.
    /// </summary>
    /// <param name="title">Window title bar text.</param>
    /// <param name="description">Short description above the text box. Hidden if empty/null.</param>
    /// <param name="confirmButtonText">Text for the primary (accept) button.</param>
    /// <param name="initialValue">Pre-filled text. The full text is selected on open.</param>
    /// <param name="maxLength">Maximum character count for the text box. 0 = unlimited.</param>
    /// <param name="validate">
    /// Called before the dialog closes when the user presses OK.
    /// Return null for valid input; return a non-null error message to block the close
    /// and display the message inline.
    /// </param>
    /// <param name="placeholder">Placeholder text shown inside the empty text box. Defaults to "Name".</param>
    public void Configure(
        string title,
        string? description,
        string confirmButtonText,
        string initialValue,
        int maxLength,
        Func<string, string?> validate,
        string? placeholder = null)
    {
        // Stored so the empty-input message can name what is asked for.
        _placeholder = placeholder ?? "Name";
        NameTextBox.PlaceholderText = _placeholder;
        Title = title;
        DescriptionText.Text = description;
        DescriptionText.IsVisible = !string.IsNullOrEmpty(description);
        ConfirmButton.Content = confirmButtonText;
        NameTextBox.Text = initialValue;
        NameTextBox.MaxLength = maxLength;
        _validate = validate;
    }

    private void OnNameTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter goes through the same checks as the confirm button.
        if (e.Key == Key.Enter) { TryConfirm(); return; }
        if (e.Key == Key.Escape) Close(null);
    }

    private void TryConfirm()
    {
        // Null or whitespace-only text becomes empty and is rejected below.
        var trimmed = NameTextBox.Text?.Trim() ?? "";

        if (trimmed.Length == 0)
        {
            // A custom placeholder is lower-cased into the prompt, so "Folder name" gives "Enter a
            // folder name."; the default gives "Enter a name."
            ShowError(_placeholder == "Name" ? "Enter a name." : $"Enter a {_placeholder.ToLowerInvariant()}.");
            return;
        }

        // The validator sees the trimmed text. If Configure was never called there is no
        // validator, and any non-empty text closes the dialog.
        var validationError = _validate?.Invoke(trimmed);
        if (validationError is not null)
        {
            ShowError(validationError);
            return;
        }

        // The caller gets the trimmed text. Cancel and Escape give null.
        Close(trimmed);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
