using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using WoTFileReader.GameData;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Loads game images (maps, vehicles, efficiency icons) from disk, caching by
/// path + decode width so each file is read once.
/// </summary>
public static class Images
{
    /// <summary>
    /// Keyed by resolved path and width, so changing Paths gives new entries rather than stale
    /// ones, and one file at two widths is decoded twice.
    /// </summary>
    private static readonly ConcurrentDictionary<(string path, int width), Bitmap?> cache = new();

    /// <summary>Resolves asset file paths. Mutable so it can be replaced at runtime.</summary>
    public static AssetPaths Paths { get; set; } = AssetPaths.Default;

    /// <summary>
    /// Returns the requested image, or null when it isn't on disk or can't be decoded.
    /// </summary>
    public static Bitmap? Load(string path, int decodeWidth = 0)
    {
        if (string.IsNullOrEmpty(path)) return null;

        // Null results are stored too, so a file that was missing or unreadable stays null for
        // that key even if it appears later.
        return cache.GetOrAdd((path, decodeWidth), key =>
        {
            // Any read or decode failure becomes null, never an exception.
            try
            {
                if (!File.Exists(key.path)) return null;
                // A width of zero or less loads the image at full size.
                if (key.width <= 0) return new Bitmap(key.path);

                using FileStream stream = File.OpenRead(key.path);
                return Bitmap.DecodeToWidth(stream, key.width, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            }
            catch { return null; }
        });
    }

    public static Bitmap? VehicleLarge(string? tag, int decodeWidth = 0)
        => tag is null ? null : Load(Paths.VehicleLarge(tag), decodeWidth);

    public static Bitmap? VehicleSmall(string? tag)
        => tag is null ? null : Load(Paths.VehicleSmall(tag));

    public static Bitmap? MapSmall(string? map, int decodeWidth = 0)
        => map is null ? null : Load(Paths.MapSmall(map), decodeWidth);

    public static Bitmap? MapLarge(string? map)
        => map is null ? null : Load(Paths.MapLarge(map));

    /// <summary>Efficiency-type glyphs.</summary>
    public static Bitmap? Efficiency(string name) => Load(Paths.Efficiency(name));
}
