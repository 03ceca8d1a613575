using System.Numerics;
using System.Text.RegularExpressions;

namespace WoTFileReader.Replay;

/// <summary>What a quality level may spend, in one place: triangle budgets for objects and trees,
/// texture sizes, the tank's level of detail, terrain sampling, multisampling, and the ground and sky
/// texture sizes.</summary>
public sealed record GraphicsProfile {
    /// <summary>The default profile, used for High and for any level without settings of its own.</summary>
    public static GraphicsProfile High { get; } = new();

    /// <summary>
    /// These initial values are the High settings.
    /// </summary>
    public long ObjectTriangles { get; init; } = 6_000_000;
    /// <summary>
    /// With no tree budget, TreeShare is always 1 on High.
    /// </summary>
    public long TreeTriangles { get; init; } = long.MaxValue;
    public int ObjectTextureSize { get; init; } = 256;
    public bool MixedMaterials { get; init; } = true;
    public int FoliageTextureSize { get; init; } = 512;
    public int TankTextureSize { get; init; } = 512;
    public int TankLod { get; init; } = 1;
    public int TerrainSamples { get; init; } = 1024;
    public int Msaa { get; init; } = 4;
    public int GroundColorSize { get; init; } = 4_096;
    public int GroundTileSize { get; init; } = 512;
    public int GroundBlendAtlas { get; init; } = 3_072;
    public int SkyTextureSize { get; init; } = 4_096;

    /// <summary>
    /// Medium and Low start from High's values and override only what they list, so Medium keeps
    /// ObjectTextureSize 256 and TankLod 1. Any other level returns the shared High instance.
    /// </summary>
    public static GraphicsProfile For(GraphicsQuality quality) => quality switch {
        GraphicsQuality.Medium => new() {
            ObjectTriangles = 3_000_000, TreeTriangles = 4_000_000, TerrainSamples = 512, Msaa = 2,
            GroundColorSize = 2_048, GroundTileSize = 256, GroundBlendAtlas = 2048, SkyTextureSize = 2048,
        },
        GraphicsQuality.Low => new() {
            ObjectTriangles = 1_500_000, TreeTriangles = 1_500_000, ObjectTextureSize = 128,
            MixedMaterials = false, FoliageTextureSize = 256, TankTextureSize = 256, TerrainSamples = 512,
            Msaa = 0, GroundColorSize = 2_048, GroundTileSize = 0, GroundBlendAtlas = 0, SkyTextureSize = 2048,
        },
        _ => High,
    };

    /// <summary>
    /// This is tried before WeakIntegrated, because names it matches can also match the weak
    /// pattern's broader first alternative.
    /// </summary>
    private static readonly Regex StrongIntegrated = new(
        @"iris\(?r?\)? xe|intel.*\barc\b(?!.*\b[ab]\d{3})|radeon.*\b(680|760|780|880|890)m\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The first alternative skips names containing the word arc. Such a name that the strong
    /// pattern rejects ends at High unless another alternative matches.
    /// </summary>
    private static readonly Regex WeakIntegrated = new(
        @"intel(?!.*\barc\b)|radeon(\(tm\))? graphics|\bvega \d+|radeon.*\b(610|660|740)m\b|basic render",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A quality level for a graphics adapter name: Medium for the stronger integrated chips,
    /// Low for the weaker ones, and High for anything else, including a missing or blank name.</summary>
    public static GraphicsQuality Suggest(string? adapter) {
        if (string.IsNullOrWhiteSpace(adapter)) return GraphicsQuality.High;
        if (StrongIntegrated.IsMatch(adapter)) return GraphicsQuality.Medium;
        return WeakIntegrated.IsMatch(adapter) ? GraphicsQuality.Low : GraphicsQuality.High;
    }

    /// <summary>The sampling step for a terrain grid of the given size, chosen so the larger axis stays
    /// within about `TerrainSamples` samples.</summary>
    public int TerrainStep(int samplesX, int samplesZ) => Math.Max(samplesX, samplesZ) is var span
        ? (span - 2) / Math.Max(1, TerrainSamples) + 1 : 1;

    /// <summary>The fraction of tree instances the TreeTriangles budget keeps: 1 where everything fits,
    /// else the budget's share of the total.</summary>
    public float TreeShare(long totalTriangles) =>
        totalTriangles > TreeTriangles ? (float)(TreeTriangles / (double)totalTriangles) : 1;

    /// <summary>Whether a tree instance is kept at the given share, decided by a hash of its position
    /// rounded to 10 cm on both horizontal axes, so the same instances are chosen on every call.</summary>
    public static bool KeepsTree(in Matrix4x4 transform, float share) {
        // A full share keeps every instance without hashing.
        if (share >= 1) return true;
        // M41 and M43 hold the horizontal translation. Scaling by 10 gives 10 cm cells, so x =
        // 12.34 becomes cell 123.
        int cellX = (int)MathF.Round(transform.M41 * 10);
        int cellZ = (int)MathF.Round(transform.M43 * 10);
        // The constants exceed int's range and are written unchecked, because the products are
        // meant to wrap.
        int h = cellX * unchecked((int)2654435761) ^ cellZ * unchecked((int)2246822519);
        // Folds the high bits into the low ones before the final multiply.
        int m = (h ^ (int)((uint)h >> 15)) * unchecked((int)0xc2b2ae3d);
        // Maps the hash onto 0 to 1, so about the share of instances pass; a share of 0.25 keeps
        // roughly a quarter.
        return (uint)(m ^ (int)((uint)m >> 13)) / 4294967295.0 < share;
    }
}
