using GameStandIn;
using WoTFileReader.Replay;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class RoundClockTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("wfr-clock-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void GivesThePeriodAndTheTimeLeftInIt()
    {
        using var stream = ReplayStream.Read(ReplayWriter.WriteBattles(folder, 1)[0]);
        var periods = ReplayMovementReader.Read(stream, null, ReplayParts.All).Periods!;

        Assert.Equal(new RoundClockState(ArenaPeriod.Countdown, 20), RoundClockReader.At(periods, 10));
        Assert.Equal(new RoundClockState(ArenaPeriod.Battle, 830), RoundClockReader.At(periods, 100));
        Assert.Equal(new RoundClockState(ArenaPeriod.AfterBattle, null), RoundClockReader.At(periods, ReplayWriter.BattleEnd + 1));
        // Once the first period is dropped, time 10 falls in no listed period, so the expected
        // result is null rather than a state.
        Assert.Null(RoundClockReader.At(periods.Skip(1).ToList(), 10));
    }
}
