/*
 * Icon control built from its paired AXAML markup, which the constructor loads.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class ChevronRightIcon : IconBase
{
    public ChevronRightIcon()
    {
        this.InitializeComponent();
    }
}
