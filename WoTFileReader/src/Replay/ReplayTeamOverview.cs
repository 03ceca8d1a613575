namespace WoTFileReader.Replay;

/// <summary>Live health and kill counts of both sides at one moment of the battle. Destroyed
/// tanks count with no health but keep their maximum; tanks not yet seen are left out.</summary>
public sealed record TeamOverviewState(TeamState Allies, TeamState Enemies)
{
    /// <summary>
    /// Positive when the allies hold more health. For example, 3000 against 2500 gives 500.
    /// </summary>
    public int HealthLead => Allies.Health - Enemies.Health;
}

/// <summary>Both team overviews of the battle screen, drawn from the movement track in memory:
/// every tank becomes a member the moment it shows up in the recording, its health is held by
/// the last health update, and the kills of each side are counted up to the given time.</summary>
public sealed class TeamOverview
{
    private readonly ReplayMovement movement;
    private readonly HealthTimeline health;
    private readonly int ownTeam;
    private readonly List<(float Time, int Target)> kills;
    /// <summary>
    /// Entity id to the time of its first movement sample. Tracks without samples get no entry, so
    /// their recorded tanks are never shown.
    /// </summary>
    private readonly Dictionary<int, float> firstSeen = new();

    public TeamOverview(ReplayMovement movement, HealthTimeline health, int ownTeam)
    {
        this.movement = movement;
        this.health = health;
        this.ownTeam = ownTeam;
        foreach (var track in movement.Tracks)
        {
            if (track.Samples.Count > 0)
            {
                firstSeen[track.EntityId] = track.Samples[0].Time;
            }
        }
        kills = movement.EventList.Where(e => e.Kind == ReplayEventKind.Destroyed)
            .Select(e => (e.Time, e.Target)).ToList();
    }

    /// <summary>When a tank is drawn: right away when it comes from the tank list, the first
    /// sample when it is recorded, never when it is unknown.</summary>
    public float KnownFrom(ReplayVehicle vehicle) =>
        !vehicle.FromStream ? 0
            : firstSeen.TryGetValue(vehicle.EntityId, out var t) ? t : float.PositiveInfinity;

    /// <summary>
    /// Returns null for a target not in the vehicle list, and such a kill is then counted for
    /// neither side.
    /// </summary>
    private int? teamOf(int entity)
    {
        foreach (var v in movement.Vehicles)
        {
            if (v.EntityId == entity)
            {
                return v.Team;
            }
        }

        return null;
    }

    public TeamOverviewState At(float time)
    {
        var own = new List<TeamMember>();
        var enemy = new List<TeamMember>();
        foreach (var vehicle in movement.Vehicles)
        {
            // Only teams 1 and 2 are shown. A recorded tank with no samples has a start of
            // infinity and never passes this check.
            if (vehicle.Team is not (1 or 2) || KnownFrom(vehicle) > time)
            {
                continue;
            }

            var alive = !movement.IsDestroyedAt(vehicle.EntityId, time);
            // A missing maximum falls back to the tank list's value. Destroyed tanks count zero
            // health but keep their maximum.
            var (current, max) = health.At(vehicle.EntityId, time);
            (vehicle.Team == ownTeam ? own : enemy)
                .Add(new TeamMember(vehicle, alive, alive ? current : 0, max ?? vehicle.MaxHealth));
        }

        // A kill counts for a side when its target is on the other team. Kills at exactly the
        // given time are included.
        int kills(bool own) => this.kills.Count(k => k.Time <= time
            && teamOf(k.Target) is { } team
            && (team != ownTeam) == own);

        return new TeamOverviewState(team(own, kills(true)), team(enemy, kills(false)));
    }

    /// <summary>
    /// A living member with unknown health counts its maximum, or 0 when that is unknown too.
    /// </summary>
    private static TeamState team(List<TeamMember> members, int kills) => new(
        members, members.Sum(m => m.Alive ? m.Health ?? m.MaxHealth ?? 0 : 0),
        members.Sum(m => m.MaxHealth ?? 0), kills);
}
