using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace NorneRa.App.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close(false);
        ConfirmButton.Click += (_, _) => Close(true);
        // Escape closes with false; there is no keyboard shortcut that confirms,
        // so a stray keypress can never destroy anything.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close(false);
        };
        // Focus starts on Cancel so Enter or Space right after opening declines.
        Opened += (_, _) => CancelButton.Focus();
    }

    public void Configure(string title, string message, string confirmButtonText, bool destructive)
    {
        Title = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmButtonText;
        // Both classes are set explicitly every call, so reconfiguring a reused dialog swaps the
        // style instead of leaving danger and primary applied together.
        ConfirmButton.Classes.Set("danger", destructive);
        ConfirmButton.Classes.Set("primary", !destructive);
    }
}
