/*
 * Turns replays' encoded cells into a heat grid over the map view, then blurs it and picks a
 * colour scale. The map view is divided into cells 10 units wide, and cells works out that range
 * the same way for fit and build. fit first drops any replay whose presence falls too far off the
 * map. build then adds up the chosen layer from the replays that are left, so the excluded count
 * comes from presence whatever layer is drawn.
 */
using System.Linq;

namespace WoTFileReader.Replay;

public sealed partial record HeatGrid
{
    private static (int MinX, int MinZ, int Columns, int Rows) cells(MapView view)
    {
        // The minimum is floored and the maximum ceiled, so partly covered cells are kept. For
        // example, X from -15 to 25 gives minX -2 and 5 columns, and a view of zero width still
        // gets one column.
        int minX = (int)MathF.Floor(view.Min.X / 10f),
            minZ = (int)MathF.Floor(view.Min.Y / 10f);
        int columns = Math.Max(1, (int)MathF.Ceiling(view.Max.X / 10f) - minX);
        int rows = Math.Max(1, (int)MathF.Ceiling(view.Max.Y / 10f) - minZ);
        return (minX, minZ, columns, rows);
    }

    /// <summary>Only replays that fit the map, and how many didn't.</summary>
    private static (List<ReplayHeat> Kept, int Excluded) fit(IEnumerable<ReplayHeat> replays, MapView view)
    {
        (int minX, int minZ, int columns, int rows) = cells(view);
        var kept = new List<ReplayHeat>();
        int excluded = 0;
        foreach (var replay in replays)
        {
            // A replay with no presence weight has a share of 0, so it is kept.
            if (outsideShare(replay.Presence, minX, minZ, columns, rows) > MaxOutsideShare) excluded++;
            else kept.Add(replay);
        }
        return (kept, excluded);
    }

    private static HeatGrid build(List<ReplayHeat> fitting, int excluded, HeatLayer layer, MapView view)
    {
        (int minX, int minZ, int columns, int rows) = cells(view);
        var values = new float[columns * rows];
        var battles = new int[columns * rows];
        // Presence cells are scaled to a tenth before they are added, while every other layer
        // keeps its full weight.
        float weight = layer == HeatLayer.Presence ? 0.1f : 1.0f;

        foreach (var replay in fitting)
        {
            foreach (var cell in HeatCodec.Decode(replay.Layer(layer)))
            {
                int x = cell.X - minX, z = cell.Z - minZ;
                // Cells outside the view are skipped, so a kept replay may lose up to its allowed
                // share of weight.
                if (x < 0 || z < 0 || x >= columns || z >= rows) continue;
                values[z * columns + x] += cell.Weight * weight;
                battles[z * columns + x]++;
            }
        }
        return new HeatGrid(layer, minX, minZ, columns, rows, values, battles, fitting.Count, excluded);
    }

    /// <summary>How much of a replay's presence weight falls outside the cells being drawn.</summary>
    private static double outsideShare(byte[] presence, int minX, int minZ, int columns, int rows)
    {
        double total = 0, outside = 0;
        foreach (var cell in HeatCodec.Decode(presence))
        {
            total += cell.Weight;
            int x = cell.X - minX, z = cell.Z - minZ;
            if (x < 0 || z < 0 || x >= columns || z >= rows) outside += cell.Weight;
        }
        // An empty replay returns 0 here instead of dividing by zero.
        return total > 0 ? outside / total : 0;
    }

    /// <summary>Separable and cut off at the edges, so weight near the map edge is diluted rather
    /// than redistributed.</summary>
    public float[] Blurred(double sigma)
    {
        if (sigma <= 0) return (float[])Values.Clone();

        // Three sigma covers nearly all of the Gaussian. For example, sigma 0.8 gives a radius of
        // 3 and a kernel of 7 weights, normalised to sum to 1.
        int radius = (int)Math.Ceiling(sigma * 3);
        var kernel = new float[radius * 2 + 1];
        for (int i = -radius; i <= radius; i++)
            kernel[i + radius] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
        float kernelSum = kernel.Sum();
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= kernelSum;

        var horizontalPass = new float[Values.Length];
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                float value = Values[row * Columns + column];
                // Each non-zero cell spreads its value onto its neighbours. Zero cells add
                // nothing, so they are skipped.
                if (value == 0) continue;
                // The offsets are clipped to the grid, and any weight that would land past an edge
                // is dropped.
                for (int offset = Math.Max(-radius, -column); offset <= radius && column + offset < Columns; offset++)
                    horizontalPass[row * Columns + column + offset] += value * kernel[offset + radius];
            }

        var blurred = new float[Values.Length];
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                float value = horizontalPass[row * Columns + column];
                if (value == 0) continue;
                for (int offset = Math.Max(-radius, -row); offset <= radius && row + offset < Rows; offset++)
                    blurred[(row + offset) * Columns + column] += value * kernel[offset + radius];
            }
        return blurred;
    }

    /// <summary>The value at a percentile of a layer's non-zero cells, so one busy cell can't flatten the rest.</summary>
    public static float ScaleMax(float[] values, double percentile = 0.99)
    {
        // Only positive values count, which is why the difference scale passes absolute values.
        // With 200 values the index is 198; with 10 it is min(9, 9), the largest.
        var nonzero = values.Where(v => v > 0).Order().ToList();
        return nonzero.Count == 0 ? 0 : nonzero[Math.Min(nonzero.Count - 1, (int)(nonzero.Count * percentile))];
    }
}
