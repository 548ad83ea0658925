/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace NorneRa.App.Views;

public partial class BackupView : UserControl
{
    public BackupView()
    {
        // Builds the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
