using System.Numerics;
using Avalonia.Media;
using WoTFileReader.Armor;

namespace WoTFileReader.App.Controls;

/// <summary>Farben und Licht der Panzeransicht.</summary>
internal static class ArmorView
{
    public static readonly Color PenColor = Color.FromRgb(0x4C, 0xAF, 0x50);
    public static readonly Color MaybeColor = Color.FromRgb(0xF2, 0xC9, 0x4C);
    public static readonly Color NoPenColor = Color.FromRgb(0xE0, 0x53, 0x3F);
    public static readonly Color RicochetColor = Color.FromRgb(0x8C, 0x9A, 0xB8);
    public static readonly Color UntexturedColor = Color.FromRgb(0x8A, 0x8F, 0x7A);

    /// <summary>Die Lichtrichtung im Kameraraum: von oben, etwas seitlich und von vorn.</summary>
    public static readonly Vector3 LightDirection = Vector3.Normalize(new Vector3(0.35f, 0.75f, 0.55f));

    /// <summary>Stärke in mm und Farbe: dünn grün über gelb und rot bis violett ab 250 mm.</summary>
    private static readonly (double Thickness, Color Color)[] scale =
    [
        (0, Color.FromRgb(0x5A, 0xC8, 0x6E)),
        (50, Color.FromRgb(0xE8, 0xD8, 0x4A)),
        (100, Color.FromRgb(0xF0, 0x8C, 0x3A)),
        (160, Color.FromRgb(0xD8, 0x3A, 0x3A)),
        (250, Color.FromRgb(0x8E, 0x3A, 0xB8)),
    ];

    /// <summary>Ketten, Schürzen und Module haben eigene Farben, Panzerplatten die ihrer Stärke.</summary>
    public static Color PlateColor(ArmorPlate plate)
    {
        switch (plate.Kind)
        {
            case PlateKind.Track: return Color.FromRgb(0x55, 0x55, 0x55);
            case PlateKind.Module: return Color.FromRgb(0x78, 0x78, 0x78);
            case PlateKind.Spaced: return Color.FromRgb(0x5A, 0x8F, 0xC0);
        }
        for (int i = 1; i < scale.Length; i++)
        {
            var (upper, high) = scale[i];
            if (plate.Thickness >= upper) continue;
            var (lower, low) = scale[i - 1];
            double t = Math.Max(0, (plate.Thickness - lower) / (upper - lower));
            byte mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
            return Color.FromRgb(mix(low.R, high.R), mix(low.G, high.G), mix(low.B, high.B));
        }
        return scale[^1].Color;
    }
}
