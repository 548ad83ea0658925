/*
 * Builds an IconBase control whose visual content comes entirely from its paired AXAML markup,
 * loaded in the constructor.
 */
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class PlusIcon : IconBase
{
    public PlusIcon()
    {
        InitializeComponent();
    }
}
