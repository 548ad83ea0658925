/*
 * An IconBase control whose content comes from its companion AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorneRa.App.Controls.Icons;

public partial class CheckIcon : IconBase
{
    /// <summary>
    /// The constructor loads the markup's content into the control.
    /// </summary>
    public CheckIcon() => this.InitializeComponent();
}
