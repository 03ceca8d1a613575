using GameStandIn;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class ReplayMovementTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("wfr-movement-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    ReplayMovement readFirstBattle(ReplayParts parts)
    {
        var path = ReplayWriter.WriteBattles(folder, 1).First(p => BitConverter.ToInt32(File.ReadAllBytes(p), 4) == 2);
        using var stream = ReplayStream.Read(path);
        return ReplayMovementReader.Read(stream, null, parts);
    }

    [Fact]
    public void ReadsTheTracksEventsAndPeriodsTheReplayHolds()
    {
        var movement = readFirstBattle(ReplayParts.All | ReplayParts.ShotResults);

        var recorder = Assert.Single(movement.Vehicles, v => v.IsRecorder);
        Assert.Equal(movement.RecorderName, recorder.Name);
        Assert.Equal(movement.Vehicles.Count, movement.Tracks.Count);
        var track = movement.TrackOf(recorder.EntityId)!.Samples;
        Assert.True(track.Count > 10 && track[^1].Position != track[0].Position);
        Assert.Contains(movement.EventList, e => e.Kind == ReplayEventKind.Shot && e.Source == recorder.EntityId);
        var kill = Assert.Single(movement.EventList, e => e.Kind == ReplayEventKind.Destroyed);
        Assert.True(movement.IsDestroyedAt(kill.Target, kill.Time + 1));
        Assert.Equal([ArenaPeriod.Countdown, ArenaPeriod.Battle, ArenaPeriod.AfterBattle], movement.Periods!.Select(p => p.Period));
        Assert.True(movement.Periods![1].Length > 0);
        Assert.True(movement.ResultDamage![kill.Target] > 0);
        Assert.NotEmpty(movement.Impacts!);
        Assert.NotEmpty(movement.ShotResults!);
        Assert.NotEmpty(movement.Chat!.Messages);
    }

    [Fact]
    public void LeavesOutThePartsNotAskedFor()
    {
        var movement = readFirstBattle(ReplayParts.Heat);

        Assert.NotEmpty(movement.Impacts!);
        Assert.Null(movement.Chat);
        Assert.Null(movement.ResultDamage);
        Assert.DoesNotContain(movement.EventList, e => e.Kind == ReplayEventKind.Spotted);
    }
}
