using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using WoTFileReader.Localization;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

// Farbverlauf einer Heatmap von Low nach High; On liefert daraus die Textur-Ebene eines Gitters.
public sealed record HeatPalette(string Name, Color Low, Color High)
{
    /// <summary>
    /// Names go through Tr.L, so Name holds the localized label, which ToString also returns for
    /// display in lists.
    /// </summary>
    public static readonly HeatPalette Blue   = new(Tr.L("Blau"),    Color.Parse("#3a86f0"), Color.Parse("#c9e8ff"));
    public static readonly HeatPalette Red    = new(Tr.L("Rot"),     Color.Parse("#f0443c"), Color.Parse("#ffd0c9"));
    public static readonly HeatPalette Yellow = new(Tr.L("Gelb"),   Color.Parse("#ffd84d"), Color.Parse("#fff6c9"));
    public static readonly HeatPalette Teal   = new(Tr.L("Türkis"), Color.Parse("#27d0ad"), Color.Parse("#cdfbef"));
    public static readonly HeatPalette Pink   = new(Tr.L("Rosa"),   Color.Parse("#e9a3ff"), Color.Parse("#f9e6ff"));

    public static IReadOnlyList<HeatPalette> All { get; } = [Blue, Red, Yellow, Teal, Pink];

    /// <summary>
    /// Only RGB is passed on, so any alpha in Low or High does not reach the texture layer.
    /// </summary>
    public HeatTextureLayer On(HeatGrid grid)
        => new(grid, new HeatRgb(Low.R, Low.G, Low.B), new HeatRgb(High.R, High.G, High.B));

    // Linearer Farbverlauf von Low nach High, als Vorschau der Palette.
    public IBrush Swatch { get; } = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint   = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Low, 0), new GradientStop(High, 1) },
    };

    public override string ToString() => Name;
}

// Ein Heatmap-Gitter mit seiner Palette und seinem Anzeigenamen.
public sealed record HeatOverlay(HeatGrid Grid, HeatPalette Palette, string Name);
