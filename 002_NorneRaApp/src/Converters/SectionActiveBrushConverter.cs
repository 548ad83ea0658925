using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorneRa.App.Converters;

/// <summary>
/// The accent brush for the navigation item whose section (the parameter) is the current one,
/// the secondary text brush for the others.
/// </summary>
public sealed class SectionActiveBrushConverter : IValueConverter
{
    /// <summary>Shared instance for binding.</summary>
    public static readonly SectionActiveBrushConverter Instance = new();

    private static readonly IBrush Active = new SolidColorBrush(Color.Parse("#F28C28"));
    private static readonly IBrush Inactive = new SolidColorBrush(Color.Parse("#A8ACB3"));

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        EnumEqualsConverter.Instance.Convert(value, targetType, parameter, culture) is true ? Active : Inactive;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
