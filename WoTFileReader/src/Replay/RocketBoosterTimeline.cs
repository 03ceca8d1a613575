/*
 * Reports rocket booster stage status at a replay time. In active records, End minus Length gives
 * a stage start, which is compared with the timestamp to form a clock offset. NoteAt adds that
 * offset to the latest record's End to get the seconds left.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// Rocket booster stages: state, end of the current stage, its length and
/// the charges left.
public readonly record struct RocketState(byte State, float End, int Length, int ChargesLeft)
{
    public const byte Ready = 3;
    public const byte Active = 4;
    public const byte Pause = 2;
}

public sealed class RocketBoosterTimeline : IShotChargeTimeline
{
    private readonly List<(float t, RocketState)> records;
    private readonly float offset;

    public RocketBoosterTimeline(List<(float, RocketState)> records)
    {
        this.records = records;
        offset = ShotChargeReader.Offset(records
            .Where(r => r.Item2.State == RocketState.Active && r.Item2.End > 1)
            .Select(r => r.Item1 - (r.Item2.End - r.Item2.Length)));
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        var i = Timelines.LastAtOrBefore(records, time, r => r.Item1);
        if (i < 0) return null;

        var (_, f) = records[i];
        var remaining = f.End + offset - time;
        var sec = AbilityReader.Seconds(remaining);
        // The guard on the second arm covers both state 1 and Pause. An active or pausing record
        // whose time has run out gives no note, and so does any unlisted state.
        return f.State switch
        {
            RocketState.Active when f.End > 1 && remaining > 0
                => new GunNote(Tr.L("Raketenstufe aktiv, noch {0} s, {1} übrig", sec, f.ChargesLeft), true),
            1 or RocketState.Pause when f.End > 1 && remaining > 0
                => new GunNote(Tr.L("Nächste Raketenstufe in {0} s, {1} übrig", sec, f.ChargesLeft), false),
            RocketState.Ready
                => new GunNote(Tr.L("Raketenstufen bereit, {0} übrig", f.ChargesLeft), f.ChargesLeft > 0),
            _ => null,
        };
    }
}
