using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorneRa.App.Converters;

/// <summary>
/// The header's status dot: green while a device is connected, grey otherwise.
/// </summary>
public sealed class ConnectionDotBrushConverter : IValueConverter
{
    /// <summary>Shared instance for binding.</summary>
    public static readonly ConnectionDotBrushConverter Instance = new();

    private static readonly IBrush Connected = new SolidColorBrush(Color.Parse("#4ADE80"));
    private static readonly IBrush Disconnected = new SolidColorBrush(Color.Parse("#6E737B"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Connected : Disconnected;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
