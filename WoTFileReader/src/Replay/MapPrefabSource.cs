/*
 * Immutable records describe map prefab data: roots carry a path, transform and mask, parts group
 * placed models at a position, and zones name the part they belong to.
 */
using System.Collections.Generic;
using System.Numerics;

namespace WoTFileReader.Replay;

public readonly record struct MapPrefabRoot(string Path, Matrix4x4 Transform, uint Mask);

public readonly record struct MapPrefabModel(string Model, Matrix4x4 Transform);

/// <summary>
/// Loose and Root default to false when not passed.
/// </summary>
public sealed record MapPrefabPart(string Name, Vector3 Position, bool Active,
    IReadOnlyList<MapPrefabModel> Models, bool Loose = false, bool Root = false);

public sealed record MapPrefabZone(string Zone, string PartName, Vector3 Position, bool PartActive,
    bool Root, bool Active, bool Loose = false);
