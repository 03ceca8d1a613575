namespace WoTFileReader.Replay;

using System.Collections.Generic;
using System.Linq;
using System.Numerics;

// A vehicle's placement at one instant: where the hull is and where the turret points.
public readonly record struct VehiclePose(
    Vector3 Position, float HullYaw, float HullPitch, float HullRoll, float TurretYaw,
    bool Visible, bool Destroyed, float? GunCode = null);

public sealed class HealthTimeline
{
    /// <summary>
    /// Per entity: time and health, where null health marks a respawn. At needs each list in time
    /// order.
    /// </summary>
    readonly Dictionary<int, List<(float Time, int? Health)>> changes = new();
    /// <summary>
    /// Only vehicles with a positive maximum health get a starting value.
    /// </summary>
    readonly Dictionary<int, int> start = new();

    public HealthTimeline(ReplayMovement movement)
    {
        foreach (var vehicle in movement.Vehicles.Where(v => v.MaxHealth is > 0))
            start[vehicle.EntityId] = vehicle.MaxHealth!.Value;
        foreach (var entry in movement.EventList)
        {
            // Damage without a health value is skipped. Respawns are kept.
            if ((entry.Kind != ReplayEventKind.Damage || entry.Health is null)
                && entry.Kind != ReplayEventKind.Respawned) continue;
            if (!changes.TryGetValue(entry.Target, out var ticks))
                changes[entry.Target] = ticks = new List<(float, int?)>();
            ticks.Add((entry.Time, entry.Kind == ReplayEventKind.Damage ? entry.Health : null));
        }
        // The health the records saw, merged in time order with the events'.
        if (movement.SeenHealth is { } seen)
            foreach (var (id, stream) in seen)
            {
                var ticks = changes.TryGetValue(id, out var existing) ? existing : new();
                // OrderBy is stable, so at equal times event ticks stay ahead of seen values.
                changes[id] = ticks.Concat(stream.Select(v => (Time: v.Item1, Health: (int?)v.Item2))).OrderBy(c => c.Time).ToList();
            }
    }

    // The health at the moment and, separately, the same health up to the first respawn: once a
    // respawn has been passed the second reads null. Read at a time on or before the moment.
    public (int? Own, int? Visible) At(int entity, float time)
    {
        // An entity with no start and no ticks reads null for both.
        int? own = start.TryGetValue(entity, out var health) ? health : null; int? visible = own;
        if (changes.TryGetValue(entity, out var ticks))
            foreach (var (when, value) in ticks)
            {
                if (when > time) break;
                // Own goes null at a respawn until the next health value.
                own = value;
                // Visible is only ever cleared, so once null it stays null.
                if (value is null) visible = null;
            }
        return (own, visible);
    }
}
