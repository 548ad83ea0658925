using Avalonia.Controls;

namespace NorneRa.App.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        // Builds the controls declared in BackupView.axaml; named controls stay null until this
        // runs.
        InitializeComponent();
    }
}
