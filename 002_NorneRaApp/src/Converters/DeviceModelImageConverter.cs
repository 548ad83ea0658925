using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using NorneRa.Core.Devices;

namespace NorneRa.App.Converters;

/// Resolves a device model to its picture, named by
/// <see cref="DeviceModelInfo.ImageName"/>.
///
/// <para>
/// Returns <c>null</c> — not a placeholder — when the asset isn't in the bundle.
/// </para>
///
/// <para>
/// Checks for a <c>.png</c> first, then falls back to a <c>.jpg</c> of the same name,
/// so a model shot that only exists as a JPEG still resolves.
/// </para>
public class DeviceModelImageConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for binding; all instances share the static cache anyway.
    /// </summary>
    public static readonly DeviceModelImageConverter Instance = new();

    /// Device images don't change once the app is running, so they're loaded once and
    /// reused.
    private static readonly Dictionary<DeviceModel, Bitmap?> Cache = [];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not DeviceModel model) return null;

        // A missing image is cached as null too, so the asset lookup runs once per model even when
        // nothing is found.
        if (!Cache.TryGetValue(model, out Bitmap? bitmap))
        {
            bitmap = null;
            // Order matters: a .png wins over a .jpg of the same name.
            foreach (string ext in new[] { ".png", ".jpg" })
            {
                var uri = new Uri("avares://NorneRa.App/assets/" + DeviceModelInfo.ImageName(model) + ext);
                if (!AssetLoader.Exists(uri)) continue;

                // The stream is disposed right after the Bitmap is built from it.
                using var stream = AssetLoader.Open(uri);
                bitmap = new Bitmap(stream);
                break;
            }
            Cache[model] = bitmap;
        }
        return bitmap;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
