using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace WoTFileReader.Replay;

public static partial class MapObjectLoader
{
    /// <summary>
    /// Geometry for one batch, at 8 floats per vertex (position, normal, UV). Draws and Materials
    /// hold one entry per draw, and FirstVertex counts vertices, not floats.
    /// </summary>
    private sealed class MapObjectBatchSource
    {
        public readonly List<float> Vertices = [];
        public readonly List<(int FirstVertex, int VertexCount, string? Texture, float AlphaReference,
            bool Foliage)> Draws = [];
        public readonly List<MapObjectMaterial?> Materials = [];
        /// <summary>Parallel to Vertices: two floats per vertex, zero when a draw
        /// does not mix.</summary>
        public readonly List<float> SecondUvs = [];
        public int[]? Ids;      // Instance or tree indices; a destroyed batch shares its intact batch's.
        public bool Trees;
        public bool Destroyed;
        public bool Hidden;     // Prefab part that is not active.
        public int Part = -1;   // Index of the prefab part this mesh belongs to, or -1.
    }
    private sealed record MixPaths(string Tile0, string? Tile1, string? Tile2, string? Mask,
        string? Dirt, Vector4 MaskRect, string? Global = null)
    {
        public IEnumerable<string> All => new[] { Tile0, Tile1, Tile2, Mask, Dirt, Global }.OfType<string>();
        /// <summary>
        /// Masks and dirt maps are decoded without alpha.
        /// </summary>
        public IEnumerable<string> WithAlpha => new[] { Tile0, Tile1, Tile2, Global }.OfType<string>();
    }
}
