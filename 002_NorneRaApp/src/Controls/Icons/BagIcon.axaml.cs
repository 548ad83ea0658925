/*
 * An IconBase subclass whose drawing is declared in the matching AXAML file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorneRa.App.Controls.Icons;

public partial class BagIcon : IconBase
{
    /// <summary>
    /// Builds its visuals from that markup.
    /// </summary>
    public BagIcon() => this.InitializeComponent();
}
