/*
 * An IconBase control whose look is declared in its paired AXAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorneRa.App.Controls.Icons;

public partial class AudioFileIcon : IconBase
{
    /// <summary>
    /// Loads that markup when the control is constructed.
    /// </summary>
    public AudioFileIcon() => this.InitializeComponent();
}
