/*
 * Icon control whose look is defined in paired AXAML markup loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class ChevronUpIcon : IconBase
{
    public ChevronUpIcon()
    {
        this.InitializeComponent();
    }
}
