using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// One terrain batch's material as slots in the terrain atlas: two tile slots, the mask, the dirt
/// and an optional global slot (-1 by default), with the per-tile tints, the tiling, the mask
/// rectangle and the dirt strength.
/// </summary>
public sealed record MapObjectMix(MaterialMixKind Kind, int Tile1, int Tile2, int Mask, int Dirt,
    Vector4 Tint0, Vector4 Tint1, Vector4 Tint2, Vector2 TileScale, Vector4 MaskRect, float DirtStrength, int Global = -1);
