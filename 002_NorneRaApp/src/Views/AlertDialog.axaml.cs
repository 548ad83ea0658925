using Avalonia.Controls;
using Avalonia.Input;

namespace NorneRa.App.Views;

public partial class AlertDialog : Window
{
    public AlertDialog()
    {
        InitializeComponent();
        OkButton.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape or Key.Enter) Close();
        };
        Opened += (_, _) => OkButton.Focus();
    }

    /// <summary>Sets the title and the message; the one button closes the dialog.</summary>
    public void Configure(string title, string message)
    {
        Title = title;
        MessageText.Text = message;
    }
}
