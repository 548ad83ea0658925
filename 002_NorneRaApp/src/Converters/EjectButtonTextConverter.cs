using System.Globalization;
using Avalonia.Data.Converters;

namespace NorneRa.App.Converters;

/// <summary>
/// The eject button's label: "Ejecting…" while an eject runs, "Eject" otherwise.
/// </summary>
public sealed class EjectButtonTextConverter : IValueConverter
{
    /// <summary>Shared instance for binding.</summary>
    public static readonly EjectButtonTextConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "Ejecting…" : "Eject";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
