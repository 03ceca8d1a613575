using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>One map drawn at one layer: the accumulated weights laid over the cell range, plus the battle
/// counts that turn them into rates.</summary>
public sealed partial record HeatGrid(HeatLayer Layer, int MinCellX, int MinCellZ, int Columns, int Rows,
    float[] Values, int[] Battles, int Included, int Excluded)
{
    /// <summary>Replays with more than this share of their presence outside the map are left out.</summary>
    public const double MaxOutsideShare = 0.02;

    /// <summary>Cells per side gathered into one large cell.</summary>
    public const int LargeCellFactor = 5;
    /// <summary>Radius of the square the hover figure reports on the smoothed layers.</summary>
    public const int TipRadius = 3;

    /// <summary>The weights summed.</summary>
    public double Total => Values.Sum(v => (double)v);

    /// <summary>
    /// Flat row-major index, or -1 for a cell off the grid. With MinCellX -3, MinCellZ 0 and 10
    /// columns, cell (2, 1) has x 5 and z 1, so its index is 15.
    /// </summary>
    public int Index(int cellX, int cellZ)
    {
        int x = cellX - MinCellX, z = cellZ - MinCellZ;
        return x >= 0 && z >= 0 && x < Columns && z < Rows ? z * Columns + x : -1;
    }

    /// <summary>The weight in the square centred on a cell, which is what the hover tip reports.</summary>
    public double Around(int cellX, int cellZ, int radius)
    {
        double total = 0;
        // Cells off the grid are skipped, so near an edge the square sums fewer cells. Radius 3
        // covers 7 by 7, which is 49 cells.
        for (int z = cellZ - radius; z <= cellZ + radius; z++)
            for (int x = cellX - radius; x <= cellX + radius; x++)
            {
                int index = Index(x, z);
                if (index >= 0) total += Values[index];
            }
        return total;
    }

    /// <summary>The five-cell square around a cell, which is what the large-cell display shades and reports.</summary>
    public double LargeCellValue(int cellX, int cellZ)
    {
        // Past this check the offsets are never negative, so integer division floors them.
        if (Index(cellX, cellZ) < 0) return 0;
        // Squares start at the grid origin, not at world cell 0. An offset of 12 lands on 10, so
        // the square covers offsets 10 to 14.
        int x = (cellX - MinCellX) / LargeCellFactor * LargeCellFactor;
        int z = (cellZ - MinCellZ) / LargeCellFactor * LargeCellFactor;
        double total = 0;
        // When Rows or Columns is not a multiple of five, the last squares are partial, and
        // Math.Min clips them.
        for (int row = z; row < Math.Min(Rows, z + LargeCellFactor); row++)
            for (int column = x; column < Math.Min(Columns, x + LargeCellFactor); column++)
                total += Values[row * Columns + column];
        return total;
    }

    /// <summary>Each five-cell square gathered onto its lowest-numbered cell.</summary>
    public float[] LargeCells()
    {
        float[] gathered = new float[Values.Length];
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                float value = Values[row * Columns + column];
                if (value != 0)
                    gathered[row / LargeCellFactor * LargeCellFactor * Columns + column / LargeCellFactor * LargeCellFactor] += value;
            }

        // The square spreads itself back out, every cell carrying the whole square's weight.
        float[] spread = new float[Values.Length];
        // Each cell of a square gets the square's full sum, so the result totals up to 25 times
        // Values. This matches what LargeCellValue reports.
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
                spread[row * Columns + column] = gathered[row / LargeCellFactor * LargeCellFactor * Columns
                                                          + column / LargeCellFactor * LargeCellFactor];
        return spread;
    }

    /// <summary>
    /// Sigma is measured in cells.
    /// </summary>
    private double smoothing => Layer == HeatLayer.Presence ? 0.8 : 1.6;

    /// <summary>The values as a display draws them: the cells as they are, gathered into large cells, or
    /// blurred, lightly on the tracks layer so the routes stay readable and more on the others.
    /// <paramref name="extraSmoothing"/> adds to the blur.</summary>
    public float[] Prepared(HeatDisplay display, double extraSmoothing = 0)
    {
        switch (display)
        {
            case HeatDisplay.Cells:
                // A copy, so callers can change the result without touching Values.
                return (float[])Values.Clone();
            case HeatDisplay.LargeCells:
                return LargeCells();
        }

        // Extra smoothing only reaches the blurred display. Tracks with 1 extra blur at sigma 1.8.
        double sigma = smoothing + extraSmoothing;
        return Blurred(sigma);
    }

    /// <summary>The figure the hover tip reports: a cell's own weight, its large cell's, or on the layers
    /// other than tracks the <see cref="TipRadius"/> square around it.</summary>
    public double ValueAt(int cellX, int cellZ, HeatDisplay display)
    {
        // A cell off the grid reports 0 rather than throwing.
        if (Index(cellX, cellZ) < 0) return 0;
        return display switch
        {
            HeatDisplay.Cells => Values[Index(cellX, cellZ)],
            HeatDisplay.LargeCells => LargeCellValue(cellX, cellZ),
            _ => Layer == HeatLayer.Presence ? Values[Index(cellX, cellZ)] : Around(cellX, cellZ, TipRadius),
        };
    }

    /// <summary>A layer drawn from the replays that fit the map; those that stray are counted as excluded.</summary>
    public static HeatGrid Build(IEnumerable<ReplayHeat> replays, HeatLayer layer, MapView view)
    {
        (List<ReplayHeat> fitting, int excluded) = fit(replays, view);
        return build(fitting, excluded, layer, view);
    }

    /// <summary>Every layer at once, for what scales them against one another.</summary>
    public static Dictionary<HeatLayer, HeatGrid> BuildAll(IReadOnlyCollection<ReplayHeat> replays, MapView view)
    {
        (List<ReplayHeat> fitting, int excluded) = fit(replays, view);
        // Replays are filtered once, so every layer shares the same Included and Excluded counts.
        return Enum.GetValues<HeatLayer>().ToDictionary(layer => layer, layer => build(fitting, excluded, layer, view));
    }
}
