using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// One resolved blended map material: the shading kind, its tile textures, tints, blend mask,
/// atlas and dirt settings, read from an effect's texture and vector properties.
/// </summary>
public sealed record MapMaterialMix(MaterialMixKind Kind)
{
    /// <summary>PBS_tiled's three albedo-height tiles; null where unset.</summary>
    public IReadOnlyList<string> Tiles { get; init; } =
        [null!, null!, null!];

    /// <summary>PBS_tiled's per-tile tints (g_tileNTint); One when unset.</summary>
    public IReadOnlyList<Vector4> Tints { get; init; } = [Vector4.One, Vector4.One, Vector4.One];

    /// <summary>PBS_tiled's blend mask (blendMask, else atlasBlend).</summary>
    public string? Mask { get; init; }

    /// <summary>PBS_tiled's albedo-height atlas (atlasAlbedoHeight).</summary>
    public string? Atlas { get; init; }

    /// <summary>PBS_tiled's atlas indexes (g_atlasIndexes); zero when unset.</summary>
    public Vector4 AtlasIndexes { get; init; }

    /// <summary>PBS_tiled's atlas sizes (g_atlasSizes); <see cref="DefaultAtlasSizes"/> when unset.</summary>
    public Vector4 AtlasSizes { get; init; } = DefaultAtlasSizes;

    /// <summary>The atlas sizes used when the effect sets none.</summary>
    public static readonly Vector4 DefaultAtlasSizes = new(2, 2, 8, 1);

    /// <summary>PBS_tiled's tiling (x and y of g_tileUVScale); One when unset.</summary>
    public Vector2 TileScale { get; init; } = Vector2.One;

    /// <summary>PBS_tiled's dirt texture (dirtMap).</summary>
    public string? Dirt { get; init; }

    /// <summary>PBS_tiled's dirt strength (g_dirtColor.w); 1 when unset.</summary>
    public float DirtStrength { get; init; } = 1;

    /// <summary>A _dual effect's second diffuse texture (diffuseMap2).</summary>
    public string? Second { get; init; }

    /// <summary>PBS_tiled's global texture (globalTex).</summary>
    public string? Global { get; init; }

    /// <summary>Resolves an effect's textures and vectors, or null when the effect is not a blend or lacks its textures.</summary>
    public static MapMaterialMix? From(
        string effect, IReadOnlyDictionary<string, string> texts, IReadOnlyDictionary<string, Vector4> vectors)
    {
        // With no '/', LastIndexOf gives -1 and the whole string is kept; "a/b/PBS_tiled_x" gives
        // "PBS_tiled_x".
        var name = effect[(effect.LastIndexOf('/') + 1)..];
        if (!name.StartsWith("PBS_tiled", StringComparison.OrdinalIgnoreCase)
                && !name.Contains("_dual", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // An empty texture path counts as unset, like a missing key.
        static string? Text(string key, in Raw raw) =>
            raw.Texts.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;

        static Vector4? Vector(string key, in Raw raw) =>
            raw.Vectors.TryGetValue(key, out var value) ? value : null;

        var raw = new Raw(texts, vectors);
        // The _dual test runs before any tile lookup, so a name that both starts with PBS_tiled
        // and contains _dual resolves as Dual.
        if (name.Contains("_dual", StringComparison.OrdinalIgnoreCase))
        {
            var second = Text("diffuseMap2", in raw);
            // A _dual effect without diffuseMap2 is not resolved at all.
            return second == null ? null : new MapMaterialMix(MaterialMixKind.Dual) { Second = second };
        }

        // Entries may stay null, keeping the three-slot shape of the default Tiles.
        var materialTiles = new[] { Text("albedoHeightTile0", in raw), Text("albedoHeightTile1", in raw), Text("albedoHeightTile2", in raw) };
        // blendMask wins when both are set.
        var mask = Text("blendMask", in raw) ?? Text("atlasBlend", in raw);
        var atlas = Text("atlasAlbedoHeight", in raw);
        // Tile 0 alone never qualifies: a blend needs a mask plus the atlas or tile 1 or tile 2.
        if (mask == null || (atlas == null && materialTiles[1] == null && materialTiles[2] == null))
        {
            return null;
        }

        // Only x and y of g_tileUVScale and only w of g_dirtColor are read; every unset vector
        // keeps its documented default.
        return new MapMaterialMix(MaterialMixKind.Tiles)
        {
            Tiles = materialTiles,
            Tints = [ Vector("g_tile0Tint", in raw) ?? Vector4.One,
                      Vector("g_tile1Tint", in raw) ?? Vector4.One,
                      Vector("g_tile2Tint", in raw) ?? Vector4.One ],
            Mask = mask,
            Atlas = atlas,
            AtlasIndexes = Vector("g_atlasIndexes", in raw) ?? Vector4.Zero,
            AtlasSizes = Vector("g_atlasSizes", in raw) ?? DefaultAtlasSizes,
            TileScale = Vector("g_tileUVScale", in raw) is { } scale ? new Vector2(scale.X, scale.Y) : Vector2.One,
            Dirt = Text("dirtMap", in raw),
            DirtStrength = Vector("g_dirtColor", in raw)?.W ?? 1,
            Global = Text("globalTex", in raw),
        };
    }

    /// <summary>The effect's texture and vector properties.</summary>
    private readonly record struct Raw(IReadOnlyDictionary<string, string> Texts, IReadOnlyDictionary<string, Vector4> Vectors);
}
