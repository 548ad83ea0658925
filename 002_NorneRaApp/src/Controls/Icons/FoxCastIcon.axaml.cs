/*
 * Code-behind for an IconBase control; construction just loads its XAML markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class FoxCastIcon : IconBase
{
    public FoxCastIcon() => InitializeComponent();
}
