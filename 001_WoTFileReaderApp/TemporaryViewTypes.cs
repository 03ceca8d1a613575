// TEMPORARY: stands in for library types that branch `viewtypes` writes (CombatTimeline, ShotFlight, CombatTotals,
// RoundClockReader, RoundClockState, MinimapLayerReader, ReplayMovement.VehicleHits(), the mechanic-name lookup on
// EntityKeyMap). Only the members the app calls, with the shapes its callers use, so the app compiles until that branch
// lands. The lead deletes this file when merging it.
using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

public sealed class CombatTimeline(ReplayMovement movement, Func<float, float, float>? heightAt)
{
    public IReadOnlyList<float> ShotsOf(int entity) => default!;
    public CombatTotals TotalsOf(int entity, float time) => default!;
    public float? LastShot(int entity, float time) => default;
    public IEnumerable<ShotFlight> ActiveShots(float time, float afterglow) => default!;
    public IEnumerable<ShotImpact> RecentImpacts(float time, float seconds) => default!;
    public IEnumerable<ReplayEvent> RecentDamage(float time, float seconds) => default!;
    public IEnumerable<(float Time, ShotHit Hit)> RecentShotResults(float time, float window) => default!;
    public ShotImpact? ImpactOf(float time, int attacker, int target) => default;
    public static Vector3 Muzzle(VehicleVisualModel visual, ref VehicleMounting mounting) => default;
    public static VehicleBox BoxOf(VehicleVisualModel visual) => default;
    public static int? AimedVehicle(Vector3 target, IReadOnlyList<(int Entity, Matrix4x4 Pose, VehicleBox Box)> hits) => default;
}

public sealed class ShotFlight
{
    public float Time => default;
    public int Shooter => default;
    public bool HasFlight => default;
    public float Duration => default;
    public Vector3 Velocity => default;
    public Vector3 End => default;
    public Vector3? Origin => default;
    public Vector3 PositionAt(float flown) => default;
}

public sealed class CombatTotals;

public sealed record RoundClockState;

public static class RoundClockReader
{
    public static RoundClockState? At(IReadOnlyList<ArenaPeriodChange> periods, float time) => default;
}

public static class MinimapLayerReader
{
    public static (IReadOnlyDictionary<string, string> Folders, IReadOnlyList<MinimapLayerSpan> Spans) ReadMap(
        string gameDirectory, string mapName, bool withLayers) => default!;
    public static IReadOnlyList<MapEventMark> Events(IReadOnlyList<PrefabEntity> prefabs, Func<string, string?> folderOf) => default!;
    public static IReadOnlyList<MinimapLayerShown> Timeline(IReadOnlyList<MinimapLayerSpan> spans,
        IReadOnlyDictionary<string, string>? layerPaths, IReadOnlyList<PrefabEntity> prefabs, Func<string, string?> folderOf) => default!;
}

public static class TemporaryViewTypeMembers
{
    public static IReadOnlyList<(int Entity, Matrix4x4 Pose, VehicleBox Box)> VehicleHits(this ReplayMovement movement) => default!;
    public static int? GetValueOrDefault(this EntityKeyMap keys, string mechanic) => default;
}
