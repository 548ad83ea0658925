/*
 * Icon control whose visuals come from its paired AXAML markup, loaded when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class ChevronDownIcon : IconBase
{
    public ChevronDownIcon()
    {
        this.InitializeComponent();
    }
}
