using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// One extracted occurrence in a replay.
/// </summary>
/// <param name="Source">The acting entity.</param>
/// <param name="Target">The affected entity.</param>
public sealed record ReplayEvent(
    float Time,
    ReplayEventKind Kind,
    int Source,
    int Target,
    int Amount = 0,
    Vector3? Point = null,
    int Reason = 0,
    int? Health = null,
    Vector3? Origin = null,
    Vector3? Velocity = null,
    float Gravity = 0,
    float Range = 0,
    float Caliber = 0);
