/*
 * Builds an IconBase control; the drawing lives only in the paired AXAML, which the constructor
 * loads through InitializeComponent.
 */
using Avalonia.Markup.Xaml;

namespace NorneRa.App.Controls.Icons;

public partial class SearchIcon : IconBase
{
    public SearchIcon()
    {
        InitializeComponent();
    }
}
