/*
 * Reports a phased ability's status at a replay time from recorded states. End minus Duration
 * gives each phase start, which is compared with the record's timestamp to get a clock offset.
 * NoteAt adds that offset to the latest record's End to count down the remaining seconds.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// A timed ability with a state, the duration of its phase and the end of
/// that phase.
public readonly record struct PhasedState(byte State, float Duration, float End);

public sealed class PhasedAbilityTimeline : IShotChargeTimeline
{
    private readonly List<(float t, PhasedState)> records;
    private readonly float offset;

    public PhasedAbilityTimeline(List<(float, PhasedState)> records)
    {
        this.records = records;
        // Example: a record at t=90 with End=50 and Duration=20 started its phase at 30, which
        // gives a difference of 60.
        offset = ShotChargeReader.Offset(records
            .Where(r => r.Item2.Duration > 0 && r.Item2.End > 1)
            .Select(r => r.Item1 - (r.Item2.End - r.Item2.Duration)));
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        var i = Timelines.LastAtOrBefore(records, time, r => r.Item1);
        if (i < 0) return null;

        var (_, f) = records[i];
        var remaining = f.End + offset - time;
        // States 1 and 2 count down only when End is above 1. Expired phases and unlisted states
        // fall through to the ready note.
        return f.State switch
        {
            4 when remaining > 0
                => new GunNote(Tr.L("Turbolader aktiv, noch {0} s", AbilityReader.Seconds(remaining)), true),
            1 or 2
                when f.End > 1 && remaining > 0
                => new GunNote(Tr.L("Turbolader bereit in {0} s", AbilityReader.Seconds(remaining)), false),
            _ => new GunNote(Tr.L("Turbolader bereit"), true),
        };
    }
}
