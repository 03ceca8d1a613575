/*
 * Writes a planned battle to a replay file, reads it back through ReplayStream and
 * ReplayMovementReader, and checks the tracks, events, periods, damage, shot results and chat
 * against the plan. The later tests skip the file and feed hand-built records straight to
 * MinimapPositionReader and OwnVehicleTimeline.
 */
using GameStandIn;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class ReplayMovementTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named temp
    /// folder, and Dispose deletes it recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("wfr-movement-").FullName;
    /// <summary>
    /// Most expected values are computed from this plan rather than written out, so the assertions
    /// follow whatever the writer produced.
    /// </summary>
    readonly ReplayWriter.Battle battle = ReplayWriter.Plan(0);

    public void Dispose() => Directory.Delete(folder, true);

    ReplayMovement read(ReplayParts parts)
    {
        // The stream is disposed when this method returns, so the reader has to finish with it
        // before then.
        using var stream = ReplayStream.Read(ReplayWriter.WriteBattle(Path.Combine(folder, "battle.wotreplay"), battle.Index));
        return ReplayMovementReader.Read(stream, null, parts);
    }

    [Fact]
    public void ReadsTheTracksEventsAndPeriodsTheStandInWrote()
    {
        var movement = read(ReplayParts.All | ReplayParts.ShotResults);

        var recorder = battle.Recorder.Entity;
        Assert.Equal(recorder, Assert.Single(movement.Vehicles, v => v.IsRecorder).EntityId);
        Assert.Equal(battle.Players.Length, movement.Tracks.Count);
        var track = movement.TrackOf(recorder)!.Samples;
        Assert.Equal(battle.Position(battle.Recorder, 60), track.Single(s => s.Time == 60).Position);
        Assert.Equal(battle.Shots(recorder), movement.EventList.Count(e => e.Kind == ReplayEventKind.Shot && e.Source == recorder));
        var killed = battle.Players.Where(p => battle.Death(p.Entity) is not null).Select(p => p.Entity);
        Assert.Equal(killed, movement.EventList.Where(e => e.Kind == ReplayEventKind.Destroyed).Select(e => e.Target));
        // Checked one time unit after the recorded death, where vehicle 1003 must already count as
        // destroyed.
        Assert.True(movement.IsDestroyedAt(1003, battle.Death(1003)!.Value + 1));
        // Periods are expected in order, starting with the countdown at time 0.
        Assert.Equal([(0f, ArenaPeriod.Countdown), (ReplayWriter.BattleStart, ArenaPeriod.Battle), (ReplayWriter.BattleEnd, ArenaPeriod.AfterBattle)],
            movement.Periods!.Select(p => (p.Time, p.Period)));
        Assert.Equal(900, movement.Periods![1].Length);
        Assert.Equal(battle.Dealt(recorder, 1003), movement.ResultDamage![1003]);
        Assert.Equal(battle.Shots(recorder), movement.ShotResults!.Count);
        Assert.NotEmpty(movement.Impacts!);
        Assert.Equal("gl hf", Assert.Single(movement.Chat!.Messages).Text);
    }

    [Fact]
    public void LeavesOutThePartsNotAskedFor()
    {
        // Asking for Heat alone still yields impacts, while chat, result damage and spotted events
        // stay absent.
        var movement = read(ReplayParts.Heat);

        Assert.NotEmpty(movement.Impacts!);
        Assert.Null(movement.Chat);
        Assert.Null(movement.ResultDamage);
        Assert.DoesNotContain(movement.EventList, e => e.Kind == ReplayEventKind.Spotted);
    }

    [Fact]
    public void MinimapDropsAPositionWhoseZIsTheLowestShort()
    {
        // z = 0x8000 beside a valid x, in a component record (matrix, slot 192, position kind 144, x, z) and in a
        // method packet (sender, length, one vehicle with index 0).
        byte[] component = [0, 0, 0, 0, 1, 0, 0, 0, 192, 144, 100, 0, 0, 0x80];
        byte[] method = [0, 0, 0, 0, 0, 0, 0, 0, 7, 0, 0, 0, 1, 0, 2, 100, 0, 0, 0x80];

        // Neither record may yield a position for vehicle 1001.
        Assert.Empty(MinimapPositionReader.Read([new(0x37, 1, component), new(8, 1, method)], [1001]));
    }

    [Fact]
    public void AConsumableWhoseFirstReportIsAClearedStageZeroIsListedOnceItIsUsed()
    {
        // Item 11 is a consumable; its first report has a negative quantity and stage 0, so that report is passed over.
        var log = new OwnVehicleLog([new(5f, 11, -1, 0, 0f, true), new(8f, 11, 1, 3, 0f, true)], [], [], true, false);
        var timeline = new OwnVehicleTimeline(log);

        // At 6 the only report is the one passed over, so nothing is listed yet; by 10 the report
        // at 8 makes the item Used.
        Assert.Empty(timeline.At(6f).Consumables);
        Assert.Equal(ConsumableCondition.Used, Assert.Single(timeline.At(10f).Consumables).Condition);
    }
}
