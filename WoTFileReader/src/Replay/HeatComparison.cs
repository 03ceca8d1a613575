using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>Two grids of one layer against one another, rate for rate.</summary>
public sealed record HeatComparison(HeatGrid First, HeatGrid Second)
{
    /// <summary>
    /// Only First's layer is read.
    /// </summary>
    public HeatLayer Layer => First.Layer;

    /// <summary>The two rates, each smoothed one step further than its display, subtracted cell by cell.</summary>
    public float[] Difference(HeatDisplay display)
    {
        // With either side empty, this returns zeros of First's length instead of dividing by
        // zero.
        if (First.Included == 0 || Second.Included == 0) return new float[First.Values.Length];
        // The extra 1 only affects the smoothed display. Cells and LargeCells come back unchanged.
        float[] firstCells = First.Prepared(display, 1),
                secondCells = Second.Prepared(display, 1);
        var difference = new float[firstCells.Length];
        for (int i = 0; i < firstCells.Length; i++)
            difference[i] = firstCells[i] / First.Included - secondCells[i] / Second.Included;
        return difference;
    }

    /// <summary>Both directions set the scale, after the same percentile cut the single figures use.</summary>
    public static float ScaleMax(float[] difference) =>
        HeatGrid.ScaleMax(difference.Select(Math.Abs).ToArray());

    /// <summary>Both rates at the point the cursor is over, for one tooltip to report the two side by side.</summary>
    public (double First, double Second) RatesAt(int cellX, int cellZ, HeatDisplay display) => (
        First.Included > 0 ? First.ValueAt(cellX, cellZ, display) / First.Included : 0,
        Second.Included > 0 ? Second.ValueAt(cellX, cellZ, display) / Second.Included : 0);
}
