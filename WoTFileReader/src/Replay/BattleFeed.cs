using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// One kill as the feed lists it: when, who killed, who died, and why.
/// Zero means nobody and no reason.
/// </summary>
public sealed record KillNotice(float Time, int Killer, int Victim, int Reason);

/// <summary>
/// One entry in a vehicle's damage log: incoming damage, with its reason id.
/// </summary>
public sealed record DamageEntry(float Time, int Attacker, int Amount, int Reason, ShellKind? Shell);

/// <summary>
/// Readings of the damage log and of the kill feed shown in the battle UI,
/// recomputed from the replay so they can be taken at any moment.
/// </summary>
public static class BattleFeed
{
    /// <summary>How long a kill notice shows, and how long it then fades.</summary>
    public const float KillSeconds = 10f;
    public const float KillFade = 3f;

    /// <summary>How many kill notices and damage log entries show at once.</summary>
    public const int MaxKills = 5;
    public const int MaxDamage = 5;

    /// <summary>How long a hit shows, and how long a death marker shows.</summary>
    public const float HitSeconds = 3f;
    public const float DeathSeconds = 6f;

    /// <summary>
    /// The kill stream: every destruction, credited to the source the event
    /// carries, falling back on whoever damaged the wreck last within one
    /// second, whose reason it takes too.
    /// </summary>
    public static IReadOnlyList<KillNotice> Kills(IReadOnlyList<ReplayEvent> events)
    {
        // This holds only the latest positive damage per target, which is what a destruction is
        // matched against.
        var lastDamage = new Dictionary<int, ReplayEvent>();
        var kills = new List<KillNotice>();
        foreach (var e in events.OrderBy(e => e.Time))
        {
            if (e.Kind == ReplayEventKind.Damage && e.Amount > 0)
            {
                lastDamage[e.Target] = e;
            }
            else if (e.Kind == ReplayEventKind.Destroyed)
            {
                // The reason comes from that damage when it landed within one second, even when
                // the destruction names its own source. With no damage recorded, last is null and
                // both values fall back to zero.
                var reason = lastDamage.TryGetValue(e.Target, out var last)
                    && e.Time - last.Time <= 1f ? last.Reason : 0;
                var killer = e.Source != 0 ? e.Source
                    : last is not null && e.Time - last.Time <= 1f
                        ? last.Source
                        : 0;
                kills.Add(
                    new KillNotice(e.Time, killer, e.Target, reason));
            }
        }
        return kills;
    }

    /// <summary>
    /// The notices on screen at a moment, each with what is left of it on a ten
    /// second timer with a three second fade, the latest five at most.
    /// </summary>
    public static IReadOnlyList<(KillNotice notice, float alpha)> KillsAt(
        IReadOnlyList<KillNotice> kills,
        float time)
    {
        var on = new List<(KillNotice, float)>();
        foreach (var kill in kills)
        {
            var age = time - kill.Time;
            // Kills must be in time order, as Kills returns them. The first notice still in the
            // future ends the scan.
            if (age < 0)
            {
                break;
            }
            if (age >= KillSeconds + KillFade)
            {
                continue;
            }
            // A notice is full up to ten seconds, then falls linearly to zero at thirteen; at 11.5
            // seconds it stands at 0.5.
            var alpha = age <= KillSeconds
                ? 1f
                : 1f - (age - KillSeconds) / KillFade;
            on.Add((kill, alpha));
        }
        // The newest five are kept, by list order.
        return on.Count <= MaxKills ? on : on.Slice(on.Count - MaxKills, MaxKills);
    }

    /// <summary>
    /// The damage log of one vehicle. Where the event carries no reason, the
    /// shell is taken from the attacker's impact on the target nearest in
    /// time, within half a second.
    /// </summary>
    public static IReadOnlyList<DamageEntry> DamageTo(
        IReadOnlyList<ReplayEvent> events,
        IReadOnlyList<ShotImpact> impacts,
        int target)
    {
        var log = new List<DamageEntry>();
        foreach (var e in events.Where(e => e.Kind == ReplayEventKind.Damage && e.Target == target
            && e.Amount > 0).OrderBy(e => e.Time))
        {
            ShellKind? shell = null;
            if (e.Reason == 0)
            {
                // Among impacts within half a second, the one nearest in time wins, and on a tie
                // the earlier in the list. Shell stays null when the event has a reason or no
                // impact matches.
                var hit = impacts
                    .Where(i => i.Target == target && i.Attacker == e.Source
                        && Math.Abs(i.Time - e.Time) <= 0.5f)
                    .OrderBy(i => Math.Abs(i.Time - e.Time))
                    .FirstOrDefault();
                shell = hit?.Shell;
            }
            log.Add(
                new DamageEntry(e.Time, e.Source, e.Amount, e.Reason, shell));
        }
        return log;
    }

    /// <summary>The last five log entries up to a moment.</summary>
    public static IReadOnlyList<DamageEntry> DamageAt(IReadOnlyList<DamageEntry> log, float time)
    {
        var upTo = 0;
        // This counts entries up to the moment, so the log must be in time order, as DamageTo
        // returns it.
        while (upTo < log.Count && log[upTo].Time <= time)
        {
            upTo++;
        }
        // With seven entries up to the moment this skips two and takes five; with three it takes
        // all three.
        return log.Skip(Math.Max(0, upTo - MaxDamage))
            .Take(Math.Min(upTo, MaxDamage))
            .ToList();
    }

    /// <summary>
    /// The hits shown at a moment: those from a known attacker with no reason,
    /// fading out over three seconds.
    /// </summary>
    public static IReadOnlyList<(DamageEntry hit, float alpha)> RecentHits(IReadOnlyList<DamageEntry> log, float time)
    {
        var on = new List<(DamageEntry, float)>();
        foreach (var hit in log)
        {
            var age = time - hit.Time;
            // A hit shows full at age zero, stands at 0.5 at 1.5 seconds, and is gone at three.
            if (age is >= 0 and < HitSeconds && hit.Attacker != 0 && hit.Reason == 0)
            {
                on.Add((hit, 1f - age / HitSeconds));
            }
        }
        return on;
    }

    /// <summary>
    /// The latest death of a vehicle up to a moment, while its marker still
    /// shows: full for five seconds, then fading over the last one.
    /// </summary>
    public static (KillNotice kill, float alpha)? DeathAt(IReadOnlyList<KillNotice> kills, int victim, float time)
    {
        KillNotice? kill = null;
        foreach (var k in kills)
        {
            if (k.Time > time)
            {
                break;
            }
            if (k.Victim == victim)
            {
                kill = k;
            }
        }
        // Only the latest death up to the moment counts, and six seconds after it nothing shows.
        if (kill is null || time - kill.Time >= DeathSeconds)
        {
            return null;
        }
        var age = time - kill.Time;
        // Below five seconds the marker is full; after that six minus the age falls from one to
        // zero, so at 5.5 seconds it is 0.5.
        return (kill, age < 5f ? 1f : DeathSeconds - age);
    }
}
