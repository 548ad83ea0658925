using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace NorneRa.App.Controls.Icons;

/// <summary>
/// The base of the line icons: each icon draws its strokes and fills with <see cref="Brush"/>.
/// </summary>
public class IconBase : UserControl
{
    /// <summary>The brush the icon draws with.</summary>
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<IconBase, IBrush?>(nameof(Brush), Brushes.White);

    /// <summary>The brush the icon draws with.</summary>
    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }
}
