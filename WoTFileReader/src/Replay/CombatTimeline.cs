using System.Numerics;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>One shell in flight: fired at <see cref="Time"/> from <see cref="Origin"/> with
/// <see cref="Velocity"/>, falling by <see cref="Gravity"/>, and landing at <see cref="End"/> after
/// <see cref="Duration"/> seconds. A shot the replay gives no flight for has no origin.</summary>
public sealed record ShotFlight(float Time, int Shooter, Vector3? Origin, Vector3 Velocity, float Gravity,
    float Duration, Vector3 End)
{
    public bool HasFlight => Origin is not null && Velocity != Vector3.Zero;

    /// <summary>Where the shell is <paramref name="flown"/> seconds after leaving: origin + v·t + ½g·t².</summary>
    public Vector3 PositionAt(float flown)
        => (Origin ?? End) + Velocity * flown + new Vector3(0, -Gravity / 2 * flown * flown, 0);
}

/// <summary>A vehicle's running tally up to a moment: its shots, the damage and kills it dealt, and, for
/// the recorder, the results of its hits as the replay reports them.</summary>
public sealed record CombatTotals(int Shots, int Damage, int Kills, ShotResultTotals Results);

/// <summary>A vehicle where it stands at one moment: its hull's world matrix and its hull box.</summary>
public readonly record struct VehicleHit(int Entity, Matrix4x4 World, VehicleBox Box);

/// <summary>The battle's fire indexed by shooter and time: shots and their flights, impacts, shot
/// results and damage.</summary>
public sealed class CombatTimeline
{
    /// <summary>The longest flight followed when neither the terrain nor a range ends it.</summary>
    private const float MaxFlight = 20f;
    private const float FlightStep = 0.01f;
    /// <summary>How far apart a shot result and its impact may lie in time.</summary>
    private const float ImpactTolerance = 1f;
    /// <summary>How far outside its hull box an aim point may lie and still be on the vehicle.</summary>
    private const float AimMargin = 0.25f;

    private readonly Dictionary<int, List<float>> shots = new();
    private readonly List<ShotFlight> flights = new();
    private readonly List<ReplayEvent> damage;
    private readonly List<ReplayEvent> kills;
    private readonly List<ShotImpact> impacts;
    private readonly List<ShotResult> results;
    private readonly int? recorder;

    public CombatTimeline(ReplayMovement movement, Func<float, float, float>? heightAt)
    {
        foreach (var shot in movement.EventList.Where(e => e.Kind == ReplayEventKind.Shot).OrderBy(e => e.Time))
        {
            if (!shots.TryGetValue(shot.Source, out var times)) shots[shot.Source] = times = new();
            times.Add(shot.Time);
            flights.Add(flightOf(shot, heightAt));
        }
        damage = movement.EventList.Where(e => e.Kind == ReplayEventKind.Damage).OrderBy(e => e.Time).ToList();
        kills = movement.EventList.Where(e => e.Kind == ReplayEventKind.Destroyed).ToList();
        impacts = (movement.Impacts ?? []).OrderBy(i => i.Time).ToList();
        results = (movement.ShotResults ?? []).OrderBy(r => r.Time).ToList();
        recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder)?.EntityId;
    }

    /// <summary>The flight runs to the shot's own impact point where the replay links one; otherwise
    /// until it meets the terrain or has flown its range.</summary>
    private static ShotFlight flightOf(ReplayEvent shot, Func<float, float, float>? heightAt)
    {
        var flight = new ShotFlight(shot.Time, shot.Source, shot.Origin, shot.Velocity ?? Vector3.Zero, shot.Gravity,
            0, shot.Point ?? shot.Origin ?? Vector3.Zero);
        if (!flight.HasFlight) return flight;
        var origin = shot.Origin!.Value;
        if (shot.Point is { } point)
        {
            float across = new Vector2(flight.Velocity.X, flight.Velocity.Z).Length();
            float distance = new Vector2(point.X - origin.X, point.Z - origin.Z).Length();
            return flight with { Duration = across > 0 ? distance / across : 0 };
        }
        float t = 0;
        Vector3 at = origin;
        while (t < MaxFlight)
        {
            t += FlightStep;
            at = flight.PositionAt(t);
            if ((heightAt is not null && at.Y <= heightAt(at.X, at.Z))
                || (shot.Range > 0 && Vector3.Distance(origin, at) >= shot.Range))
                break;
        }
        return flight with { Duration = t, End = at };
    }

    /// <summary>The entity's shot times in ascending order; empty for an entity that never fired.</summary>
    public IReadOnlyList<float> ShotsOf(int entity) => shots.TryGetValue(entity, out var times) ? times : [];

    /// <summary>The entity's last shot at or before the time, or null.</summary>
    public float? LastShot(int entity, float time)
    {
        var times = ShotsOf(entity);
        int i = Timelines.LastAtOrBefore(times, time, t => t);
        return i < 0 ? null : times[i];
    }

    /// <summary>The tally up to and including the time.</summary>
    public CombatTotals TotalsOf(int entity, float time)
    {
        int fired = ShotsOf(entity).Count(t => t <= time);
        int dealt = damage.Where(d => d.Source == entity && d.Time <= time).Sum(d => d.Amount);
        int killed = kills.Count(k => k.Source == entity && k.Time <= time);
        var tally = new ShotResultTotals();
        if (entity == recorder)
            foreach (var result in results.TakeWhile(r => r.Time <= time))
                foreach (var hit in result.Hits)
                    tally = tally with
                    {
                        Hits = tally.Hits + 1,
                        Pierced = tally.Pierced + (hit.Outcome == ShotOutcome.Pierced ? 1 : 0),
                        Ricochets = tally.Ricochets + (hit.Outcome == ShotOutcome.Ricochet ? 1 : 0),
                        NotPierced = tally.NotPierced + (hit.Outcome == ShotOutcome.NotPierced ? 1 : 0),
                        NoArmorHit = tally.NoArmorHit + (hit.Outcome == ShotOutcome.NoArmorHit ? 1 : 0),
                        Chassis = tally.Chassis + (hit.ChassisDamaged ? 1 : 0),
                        Modules = tally.Modules + (hit.GunDamaged || hit.OtherModuleDamaged ? 1 : 0),
                        Fires = tally.Fires + (hit.FireStarted ? 1 : 0),
                    };
        return new CombatTotals(fired, dealt, killed, tally);
    }

    /// <summary>Shots fired by the time whose flight, plus the afterglow, has not yet ended.</summary>
    public IEnumerable<ShotFlight> ActiveShots(float time, float afterglow)
        => flights.TakeWhile(f => f.Time <= time).Where(f => time <= f.Time + f.Duration + afterglow);

    /// <summary>Impacts within the last <paramref name="seconds"/> up to the time.</summary>
    public IEnumerable<ShotImpact> RecentImpacts(float time, float seconds)
        => impacts.Where(i => i.Time <= time && i.Time >= time - seconds);

    /// <summary>Damage events within the last <paramref name="seconds"/> up to the time.</summary>
    public IEnumerable<ReplayEvent> RecentDamage(float time, float seconds)
        => damage.Where(d => d.Time <= time && d.Time >= time - seconds);

    /// <summary>The recorder's hits, each with its result's time, within the window up to the time.</summary>
    public IEnumerable<(float Time, ShotHit Hit)> RecentShotResults(float time, float window)
        => results.Where(r => r.Time <= time && r.Time >= time - window).SelectMany(r => r.Hits.Select(h => (r.Time, h)));

    /// <summary>The attacker's impact on the target nearest the time, within a second; null without one.</summary>
    public ShotImpact? ImpactOf(float time, int attacker, int target)
        => impacts.Where(i => i.Attacker == attacker && i.Target == target && Math.Abs(i.Time - time) <= ImpactTolerance)
            .MinBy(i => Math.Abs(i.Time - time));

    /// <summary>The gun's tip in the model's space: the barrel's farthest point along +Z, on the gun's
    /// pivot axis; the pivot itself for a model without a gun.</summary>
    public static Vector3 Muzzle(VehicleVisualModel visual, ref VehicleMounting mounting)
    {
        var gun = visual.Meshes.Where(m => m.Part == ArmorPart.Gun).SelectMany(m => m.Triangles).ToList();
        return gun.Count == 0 ? mounting.GunPivot : mounting.GunPivot with { Z = gun.Max(v => v.Z) };
    }

    /// <summary>The box around the model's hull, chassis and turret (the barrel left out).</summary>
    public static VehicleBox BoxOf(VehicleVisualModel visual)
    {
        var points = visual.Meshes.Where(m => m.Part != ArmorPart.Gun).SelectMany(m => m.Triangles).ToList();
        return points.Count == 0 ? default
            : new VehicleBox(points.Aggregate(Vector3.Min), points.Aggregate(Vector3.Max));
    }

    /// <summary>The first vehicle whose hull box holds the aim point, or null.</summary>
    public static int? AimedVehicle(Vector3 target, IEnumerable<VehicleHit> hits)
    {
        foreach (var hit in hits)
            if (Matrix4x4.Invert(hit.World, out var toHull)
                && hit.Box.Contains(Vector3.Transform(target, toHull), AimMargin))
                return hit.Entity;
        return null;
    }
}
