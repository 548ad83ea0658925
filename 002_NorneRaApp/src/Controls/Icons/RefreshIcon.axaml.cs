/*
 * Builds an IconBase control with no logic of its own; InitializeComponent loads its shape from
 * the paired AXAML file.
 */
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class RefreshIcon : IconBase
{
    public RefreshIcon()
    {
        InitializeComponent();
    }
}
