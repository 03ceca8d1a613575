/*
 * Turns recorded target-designation states into a status note for a replay time. The constructor
 * estimates one clock offset between record timestamps and the phase times inside the states.
 * NoteAt takes the latest record at or before the time and shifts its phase end by that offset to
 * get the seconds left.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// Target designation: state with the start and end of the current phase.
public readonly record struct DesignatorState(byte State, float Start, float End);

public sealed class DesignatorTimeline : IShotChargeTimeline
{
    private readonly List<(float t, DesignatorState)> records;
    private readonly float offset;

    public DesignatorTimeline(List<(float, DesignatorState)> records)
    {
        this.records = records;
        // Only records with a Start above 1 feed the offset. Example: a record at t=100 with
        // Start=40 gives 60, so End=55 falls at 115.
        offset = ShotChargeReader.Offset(records
            .Where(r => r.Item2.Start > 1)
            .Select(r => r.Item1 - r.Item2.Start));
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        var i = Timelines.LastAtOrBefore(records, time, r => r.Item1);
        if (i < 0) return null;

        var (_, f) = records[i];
        var remaining = f.End + offset - time;
        // State 1 is active regardless of time. State 2 counts down until its end and then reads
        // ready, like any other state.
        return f.State switch
        {
            1
                => new GunNote(Tr.L("Zielmarkierung aktiv"), true),
            2 when remaining > 0
                => new GunNote(Tr.L("Zielmarkierung bereit in {0} s", AbilityReader.Seconds(remaining)), false),
            _ => new GunNote(Tr.L("Zielmarkierung bereit"), true),
        };
    }
}
