using System.Globalization;
using Avalonia.Data.Converters;

namespace NorneRa.App.Converters;

/// <summary>
/// True when an enum value's name equals the converter parameter, e.g. the current section
/// against "Sounds".
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>Shared instance for binding.</summary>
    public static readonly EnumEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum && string.Equals(value.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
