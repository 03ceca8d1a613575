/*
 * Turns stabiliser status records into a gun note for a given time. The constructor derives one
 * offset from every record with a positive duration by passing ShotChargeReader.Offset the record
 * time minus its implied start, End minus Duration. NoteAt shifts each End by that offset before
 * it computes the remaining time. Resets is always empty.
 */
using System.Collections.Generic;
using System.Linq;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

public readonly record struct ConcentrationStatus(byte State, float Duration, float End);

/// <summary>Der Stabilisator: aktiv mit Restdauer, in der Abklingzeit mit der Zeit bis zur
/// Bereitschaft, sonst bereit.</summary>
public sealed class ConcentrationTimeline : IShotChargeTimeline
{
    private readonly List<(float Time, ConcentrationStatus Status)> records;
    private readonly float offset;

    public ConcentrationTimeline(List<(float Time, ConcentrationStatus Status)> records)
    {
        this.records = records;
        offset = ShotChargeReader.Offset(from r in records
                                         where r.Status.Duration > 0
                                         select r.Time - (r.Status.End - r.Status.Duration));
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        // A negative index means the time lies before the first record, so there is no note.
        int index = Timelines.LastAtOrBefore(records, time, r => r.Time);
        if (index < 0) return null;
        var (State, Duration, End) = records[index].Status;
        // With End 100, offset 2 and time 95, 7 s remain.
        float remaining = End + offset - time;
        // State 3 with time left is active; states 1 and 4 with a duration and time left are
        // cooling down and not ready; any other case, including timers that have expired, reports
        // ready.
        return State switch
        {
            3 when remaining > 0 => new GunNote(Tr.L("Stabilisator aktiv, noch {0} s", GunModeReader.Seconds(remaining)), true),
            1 or 4 when Duration > 0 && remaining > 0 => new GunNote(Tr.L("Stabilisator bereit in {0} s", GunModeReader.Seconds(remaining)), false),
            _ => new GunNote(Tr.L("Stabilisator bereit"), true),
        };
    }

}
