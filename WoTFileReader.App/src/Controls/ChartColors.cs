using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using WoTFileReader.Statistics;

namespace WoTFileReader.App.Controls;

// Vergleiche färben je Ausgang durch die Palette unterscheidbar. Die Splits nehmen der Reihe
// nach die Split-Farben, dazu ein Grauton für den Rest; Quellfarben stehen in AppColors.Palette.
public static class ChartColors
{
    static IReadOnlyList<IBrush> brushes(IReadOnlyList<string> colors)
        => colors.Select(c => (IBrush)new SolidColorBrush(Color.Parse(c))).ToList();

    public static readonly IReadOnlyList<IBrush> Compare = brushes(AppColors.Palette.Compare);
    public static readonly IReadOnlyList<IBrush> Split   = brushes(AppColors.Palette.Split);
    public static readonly IBrush Other = new SolidColorBrush(Color.Parse("#8a877e"));

    /// <summary>
    /// The Other series is always grey; every other series takes the split colour at its position,
    /// with Other counted, and positions past the list reuse the last colour.
    /// </summary>
    public static IReadOnlyList<IBrush> ForSplit(IReadOnlyList<string> series)
        => series.Select((name, i) => name == StatsEngine.OtherSeries
            ? Other : Split[System.Math.Min(i, Split.Count - 1)]).ToList();
}
