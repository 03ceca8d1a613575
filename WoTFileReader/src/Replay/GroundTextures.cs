using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// Everything a ground-texture renderer needs: the packed color texture, the two blend
/// masks, the per-chunk layer table and the tile images.
/// </summary>
public sealed record GroundTextures(float OriginX, float OriginZ, float ChunkSize,
    int ChunksX, int ChunksZ, PackedTexture Color,
    int BlendSize, byte[] BlendA, byte[] BlendB, float[] LayerTable,
    IReadOnlyList<TextureImage> Tiles)
{
    /// <summary>Floats per chunk-and-layer entry in <see cref="LayerTable"/>.</summary>
    public const int FloatsPerLayer = 12;

    /// <summary>
    /// Layer blending needs both masks and at least one tile.
    /// </summary>
    public bool HasLayers => BlendA is not null && BlendB is not null && Tiles.Count > 0;
    /// <summary>
    /// World extent is chunk count times chunk size, so 16 chunks of 100 give 1600.
    /// </summary>
    public float SizeX => ChunksX * ChunkSize;
    public float SizeZ => ChunksZ * ChunkSize;

    /// <summary>Offset of one chunk-and-layer entry inside <see cref="LayerTable"/>.</summary>
    public static int LayerOffset(int chunkIndex, int layer) =>
        (chunkIndex * 8 + layer) * FloatsPerLayer;
}
