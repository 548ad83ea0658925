/*
 * Code-behind for an IconBase control; its constructor only loads the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class FolderIcon : IconBase
{
    public FolderIcon() => InitializeComponent();
}
