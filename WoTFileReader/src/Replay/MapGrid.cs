using System;
using System.Globalization;

namespace WoTFileReader.Replay;

/// <summary>
/// The minimap grid caption of a spot: a ten by ten grid of lettered rows and
/// numbered columns laid over the map's area.
/// </summary>
public static class MapGrid
{
    /// <summary>The row letters from the top of the grid; I is skipped.</summary>
    public const string Rows = "ABCDEFGHJK";

    /// <summary>
    /// The cell a world position falls in: the letter of its row counted from the top
    /// and its column number counted from 1 at the left, the tenth column reading 0.
    /// Positions outside the map fall in the nearest edge cell.
    /// </summary>
    public static string CellName(MapView map, float x, float z)
    {
        // x at 25% of the width gives column 2, captioned 3.
        var column = Math.Clamp((int)Math.Floor((x - map.Min.X) / (map.Max.X - map.Min.X) * 10), 0, 9);
        // Rows count from the top, so the largest z gives row 0, letter A; Min.Y and Max.Y bound
        // z.
        var row = 9 - Math.Clamp((int)Math.Floor((z - map.Min.Y) / (map.Max.Y - map.Min.Y) * 10), 0, 9);
        return $"{Rows[row]}{((column + 1) % 10).ToString(CultureInfo.InvariantCulture)}";
    }
}
