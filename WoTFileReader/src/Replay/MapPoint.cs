/*
 * Map marker with kind, team and 2D position; Id defaults to 1.
 */
using System.Numerics;

namespace WoTFileReader.Replay;

public sealed record MapPoint(MapPointKind Kind, int Team, Vector2 Position, int Id = 1);
