/*
 * Code-behind for an icon control whose visuals live in markup.
 */
using Avalonia.Controls;

namespace NorneRa.App.Controls.Icons;

public partial class ClearIcon : IconBase
{
    /// <summary>
    /// Loads the paired AXAML content when the icon is created.
    /// </summary>
    public ClearIcon() => InitializeComponent();
}
