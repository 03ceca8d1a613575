namespace WoTFileReader.Replay;

public sealed record ReplayMovement(
    string MapName,
    string GameplayId,
    string RecorderName,
    float Duration,
    IReadOnlyList<ReplayVehicle> Vehicles,
    IReadOnlyList<VehicleTrack> Tracks,
    IReadOnlyList<ReplayEvent>? Events = null,
    IReadOnlyDictionary<int, IReadOnlyList<TankSpawn>>? Spawns = null,
    IReadOnlyDictionary<int, IReadOnlyList<DeadInterval>>? Deaths = null,
    PlayerView? View = null,
    IReadOnlyList<GunReloadChange>? GunReloads = null,
    IReadOnlyDictionary<int, int>? ResultDamage = null,
    OwnVehicleLog? OwnVehicle = null,
    IReadOnlyList<ShotResult>? ShotResults = null,
    IReadOnlyDictionary<int, IReadOnlyList<(float Time, int Health)>>? SeenHealth = null,
    IReadOnlyList<BattleEvent>? BattleEvents = null,
    IReadOnlyList<GunTemperatureSource>? GunTemperatures = null,
    IReadOnlyList<DualGunChargeChange>? DualGunCharges = null,
    BaseCaptureLog? BaseCaptures = null,
    IReadOnlyList<BattleFuryRecord>? BattleFury = null,
    IReadOnlyList<ShotChargeSource>? ShotCharges = null,
    IReadOnlyList<DesignatorMark>? DesignatorMarks = null,
    EntityKeyMap? KeyMap = null,
    string? ClientVersion = null,
    IReadOnlyList<ShotImpact>? Impacts = null,
    IReadOnlyDictionary<int, EnemyCrits>? ResultCrits = null,
    ArenaRanges? Ranges = null,
    IReadOnlyList<ViewRangeChange>? ViewRange = null,
    IReadOnlyList<ArenaPeriodChange>? Periods = null,
    BattleChatLog? Chat = null,
    IReadOnlyList<ObservedVehicle>? Observed = null)
{
    /// <summary>
    /// Absent events read as an empty list.
    /// </summary>
    public IReadOnlyList<ReplayEvent> EventList => Events ?? Array.Empty<ReplayEvent>();

    public VehicleTrack? TrackOf(int entityId)
    {
        // Linear scan; if two tracks share an id, the first one is returned.
        foreach (var t in Tracks)
            if (t.EntityId == entityId) return t;
        return null;
    }

    /// <summary>
    /// Null Spawns and an unknown id both give an empty list, so callers need no null check.
    /// </summary>
    public IReadOnlyList<TankSpawn> SpawnsOf(int entityId)
        => Spawns?.GetValueOrDefault(entityId) ?? Array.Empty<TankSpawn>();

    // Which tank the entity was driving at `time` — null until the first spawn arrives.
    public int? TankAt(int entityId, float time)
    {
        int? result = null;
        foreach (var s in SpawnsOf(entityId))
        {
            // The break relies on spawns being sorted by Time ascending. A spawn exactly at `time`
            // still counts, so the latest spawn not after `time` wins.
            if (s.Time > time) break;
            result = s.TankId;
        }
        return result;
    }

    /// <summary>
    /// The vehicles standing visible and alive at `time`, each placed with its hull box, for telling
    /// which one a point lies on. The shooter is left out; so is a vehicle <paramref name="modelOf"/>
    /// gives no box for.
    /// </summary>
    public IEnumerable<VehicleHit> VehicleHits(float time, int ownTeam, int shooter,
        Func<float, float, float>? groundAt, Func<ReplayVehicle, (VehicleBox Box, System.Numerics.Vector3 HullPosition)?> modelOf)
    {
        foreach (var track in Tracks)
            if (track.EntityId != shooter && track.Vehicle is { } vehicle
                && VehicleTimeline.At(this, track, time, ownTeam, groundAt) is { Visible: true, Destroyed: false } pose
                && modelOf(vehicle) is { } model)
                yield return new VehicleHit(track.EntityId, VehicleTimeline.HullToWorld(in pose, model.HullPosition), model.Box);
    }

    // Is the entity destroyed (and not yet respawned) at `time`? Defaults to alive.
    public bool IsDestroyedAt(int entityId, float time)
    {
        if (Deaths is null || !Deaths.TryGetValue(entityId, out var intervals)) return false;
        foreach (var d in intervals)
            if (d.Died <= time && time < d.Respawned) return true;
        return false;
    }
}
