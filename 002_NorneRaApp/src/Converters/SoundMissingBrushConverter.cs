using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorneRa.App.Converters;

/// <summary>
/// A step's sound name in the danger colour when the sound is missing from the device, in the
/// primary text colour otherwise.
/// </summary>
public sealed class SoundMissingBrushConverter : IValueConverter
{
    /// <summary>Shared instance for binding.</summary>
    public static readonly SoundMissingBrushConverter Instance = new();

    private static readonly IBrush Missing = new SolidColorBrush(Color.Parse("#F87171"));
    private static readonly IBrush Present = new SolidColorBrush(Color.Parse("#F5F5F3"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Missing : Present;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
