/*
 * Records describing a map's scenery: draw entries, tree batches holding transforms and colors,
 * and a set that gathers batches, textures, trees and extra map data.
 */
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// Foliage defaults to false and Mix to -1 when omitted.
/// </summary>
public readonly record struct MapObjectDraw(
    int First,
    int Count,
    int Texture,
    float AlphaCut,
    bool Foliage = false,
    int Mix = -1);

public sealed record MapTreeBatch(
    TreeShape Shape,
    Matrix4x4[] Transforms,
    Vector3[] Colors);

public sealed record MapObjectSet(
    IReadOnlyList<MapObjectBatch> Batches,
    IReadOnlyList<TextureImage> Textures,
    IReadOnlyList<MapTreeBatch> Trees,
    int MissingFiles)
{
    /// <summary>
    /// Each batch count is widened to long before summing, so totals beyond int range don't
    /// overflow; recomputed on every read.
    /// </summary>
    public long Triangles => Batches.Sum(b => (long)b.Triangles);

    public MapCollision Collision { get; init; }
    /// <summary>
    /// List properties default to empty rather than null when not set.
    /// </summary>
    public IReadOnlyList<MapObjectMix> Mixes { get; init; } = [];
    public MapDestructibleSet Destructibles { get; init; }
    public DestructionTimeline Destruction { get; init; }

    public IReadOnlyList<MapScenarioPart> Scenario { get; init; } = [];

    public IReadOnlyList<MapTerrainZone> TerrainZones { get; init; } = [];

    public IReadOnlyList<PrefabEntity> Entities { get; init; } = [];
}
