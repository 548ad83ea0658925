using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using NorneRa.Core.Scanning;

namespace NorneRa.App.Converters;

/// Maps a scan issue's severity to an accent colour — bound on the severity label's
/// <c>Foreground</c> so a list of dozens of issues reads from the edge alone.
///
/// <para>
/// Builds its own <see cref="SolidColorBrush"/> rather than resolving a
/// <c>{DynamicResource}</c> at runtime — a hardcoded colour that never themes. UI-only.
/// </para>
public class IssueSeverityBrushConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for binding; the brushes are static, so every conversion returns the same
    /// brush objects.
    /// </summary>
    public static readonly IssueSeverityBrushConverter Instance = new();

    /// Strong accents.
    private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#F87171"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#FBBF24"));
    private static readonly IBrush Info = new SolidColorBrush(Color.Parse("#5A9CF0"));

    /// <summary>
    /// Null, non-severity values and any unlisted severity all fall back to the Info colour, so the
    /// label is never left without a colour.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IssueSeverity s
            ? s switch
            {
                IssueSeverity.Warning => Warning,
                IssueSeverity.Error => Error,
                _ => Info,
            }
            : Info;

    /// <summary>
    /// One-way only; the colour cannot be mapped back to a severity.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
