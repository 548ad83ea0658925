/*
 * Icon control that loads its visuals from paired AXAML markup during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class ChevronLeftIcon : IconBase
{
    public ChevronLeftIcon()
    {
        this.InitializeComponent();
    }
}
