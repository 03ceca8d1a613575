/*
 * Works out which texture files a mixing material reads, checking each against the map's content
 * and returning null when the mix cannot be drawn. A dual mix needs both its diffuse and its
 * second texture. A tiled mix needs a mask, its first tile and at least one of the other two
 * tiles. Tiles come from a processed .atlas through the atlasTiles lookup, from a grid texture as
 * cut references, or straight from the material.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

public static partial class MapObjectLoader
{
    /// <summary>The texture files a mixing material draws from. Atlas tiles come
    /// from a processed .atlas directory or, for a plain grid texture, as a
    /// "file|index|columns|rows|inset" reference that is cut out when decoded.</summary>
    private static MixPaths? mixPaths(MapContentFiles files, MapObjectMaterial material,
        Func<string, IReadOnlyDictionary<int, string>> atlasTiles)
    {
        if (material.Mix is not { } mix)
            return null;
        if (mix.Kind == MaterialMixKind.Dual)
        {
            var diffuse = existing(files, material.Diffuse);
            var second = existing(files, mix.Second);
            if (diffuse == null || second == null)
                return null;
            return new MixPaths(diffuse, second, null, null, null, new Vector4(1, 1, 0, 0));
        }
        // Without an atlas the material's own tile paths are used; each is checked by existing and
        // may become a .dds of the same stem, or null.
        var tiles = mix.Tiles.Select(t => existing(files, t)).ToArray();
        var maskRect = new Vector4(1, 1, 0, 0);
        if (mix.Atlas != null)
        {
            var indexes = new[] { (int)mix.AtlasIndexes.X, (int)mix.AtlasIndexes.Y, (int)mix.AtlasIndexes.Z };
            var columns = (int)mix.AtlasSizes.X;
            var rows = (int)mix.AtlasSizes.Y;
            if (mix.Atlas.EndsWith(".atlas", StringComparison.OrdinalIgnoreCase))
            {
                var known = atlasTiles(mix.Atlas);
                tiles = indexes.Select(n => known.TryGetValue(n, out var tile) ? existing(files, tile) : null)
                    .ToArray();
            }
            else
            {
                var texture = existing(files, mix.Atlas);
                if (texture == null || columns <= 0 || rows <= 0)
                    return null;
                // Each reference joins texture, cell index, grid size and inset flag 1; for
                // example index 5 in a 4 x 2 grid gives texture|5|4|2|1, and an index outside 0..7
                // gives null.
                tiles = indexes.Select(n => n < 0 || n >= columns * rows
                    ? null : string.Join(AtlasCut, texture, n, columns, rows, 1)).ToArray();
            }
        }
        var mask = existing(files, mix.Mask);
        if (mix.Atlas != null && mask != null)
        {
            var maskColumns = (int)mix.AtlasSizes.Z;
            var maskRows = (int)mix.AtlasSizes.W;
            var maskIndex = (int)mix.AtlasIndexes.W;
            // A valid cell of a grid of more than one cell is cut out without inset, and a 1 x 1
            // grid keeps the whole mask; otherwise the mask stays whole and maskRect comes from
            // AtlasCell with these values.
            if (maskColumns > 0 && maskRows > 0 && maskIndex >= 0 && maskIndex < maskColumns * maskRows)
                mask = maskColumns * maskRows <= 1
                    ? mask : string.Join(AtlasCut, mask, maskIndex, maskColumns, maskRows, 0);
            else
                maskRect = AtlasCell(maskIndex, maskColumns, maskRows);
        }
        if (mask != null && tiles[0] != null && (tiles[1] != null || tiles[2] != null))
            return new MixPaths(tiles[0]!, tiles[1], tiles[2], mask, existing(files, mix.Dirt), maskRect,
                existing(files, mix.Global));
        return null;
    }
}
