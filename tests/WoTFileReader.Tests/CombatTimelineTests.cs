/*
 * Checks CombatTimeline, the index that turns a replay's shot, flight and damage events into
 * per-time queries and per-player totals. The first test reads a battle written from plan 0 with
 * shot results included, and compares the timeline against that plan's hits and positions. The
 * second test builds a replay with one shot by hand over flat ground to check where a flight with
 * no recorded impact ends.
 */
using System.Numerics;
using GameStandIn;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class CombatTimelineTests : IDisposable
{
    /// <summary>
    /// Entity ids of the shooting player and its target in plan 0.
    /// </summary>
    const int Me = 1001, Enemy = 1003;
    readonly string folder = Directory.CreateTempSubdirectory("wfr-combat-").FullName;
    readonly ReplayWriter.Battle plan = ReplayWriter.Plan(0);

    public void Dispose() => Directory.Delete(folder, true);

    ReplayMovement battle()
    {
        using var stream = ReplayStream.Read(ReplayWriter.WriteBattles(folder, 1)[0]);
        // ShotResults is requested in addition to All so the pierced counts in the totals can be
        // checked.
        return ReplayMovementReader.Read(stream, null, ReplayParts.All | ReplayParts.ShotResults);
    }

    [Fact]
    public void IndexesShotsFlightsDamageAndTotals()
    {
        var combat = new CombatTimeline(battle(), ReplayWriter.Height);

        Assert.Equal(plan.Hits.Where(h => h.Shooter == Me).Select(h => h.Time), combat.ShotsOf(Me));
        Assert.Equal(45f, combat.LastShot(Enemy, 50));

        // At 40.1 s exactly one shell is in flight. It lands where the enemy stands at 40 s plus
        // the flight time, one unit up.
        var shot = Assert.Single(combat.ActiveShots(40.1f, 0));
        var impact = plan.Position(plan.Players.Single(p => p.Entity == Enemy), 40 + ReplayWriter.Flight) + Vector3.UnitY;
        Assert.Equal(shot.Origin, shot.PositionAt(0));
        Assert.True(Vector3.Distance(shot.End, impact) < 1 && Vector3.Distance(shot.PositionAt(shot.Duration), impact) < 1);

        var hit = Assert.Single(combat.RecentDamage(50.5f, 1));
        Assert.Equal((Me, Enemy, 350), (hit.Source, hit.Target, hit.Amount));
        Assert.Same(Assert.Single(combat.RecentImpacts(50.5f, 1)), combat.ImpactOf(50.3f, Me, Enemy));
        Assert.Empty(combat.RecentDamage(58, 5));

        var totals = combat.TotalsOf(Me, 65);
        Assert.Equal((3, plan.Dealt(Me, Enemy), 1, 3), (totals.Shots, totals.Damage, totals.Kills, totals.Results.Pierced));
        Assert.Equal(0, combat.TotalsOf(Enemy, 65).Results.Hits);
    }

    [Fact]
    public void AFlightWithoutItsImpactEndsOnTheGround()
    {
        var shot = new ReplayEvent(1, ReplayEventKind.Shot, Me, 0, Origin: new Vector3(0, 10, 0), Velocity: new Vector3(100, 0, 0), Gravity: 9.81f, Range: 720);
        var movement = new ReplayMovement("m", "ctf", "me", 10, [], [], [shot]);

        // Over ground at height 0, a shell from y = 10 with no vertical speed and g = 9.81 falls
        // for √(2·10/9.81) ≈ 1.428 s. It covers about 143 m at 100 m/s, inside its 720 m range.
        var flight = Assert.Single(new CombatTimeline(movement, (x, z) => 0).ActiveShots(1, 0));

        Assert.InRange(flight.Duration, 1.42f, 1.44f);
        Assert.InRange(flight.End.Y, -0.2f, 0);
    }
}
