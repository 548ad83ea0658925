using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace NorneRa.App.Views;

public partial class BackupView : UserControl
{
    /// <summary>
    /// Avalonia needs a public parameterless constructor to create this view from markup.
    /// </summary>
    public BackupView()
    {
        // Builds the controls declared in BackupView.axaml; named controls stay null until this
        // runs.
        InitializeComponent();
    }
}
