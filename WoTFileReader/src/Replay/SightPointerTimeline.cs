/*
 * Reports infrared-search status at a replay time. Every record contributes its timestamp minus
 * its phase start to a clock offset. NoteAt adds that offset to the latest record's End to count
 * down the current phase.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// Infrared search: current and next state with the start and end of the
/// current phase.
public readonly record struct SightState(byte State, byte Next, float Start, float End);

public sealed class SightPointerTimeline : IShotChargeTimeline
{
    private readonly List<(float t, SightState)> records;
    private readonly float offset;

    public SightPointerTimeline(List<(float, SightState)> records)
    {
        this.records = records;
        // Unlike the other ability timelines, no record is filtered out here, so records with a
        // zero Start also shape the offset.
        offset = ShotChargeReader.Offset(records.Select(r => r.Item1 - r.Item2.Start));
    }

    public IReadOnlyList<float> Resets { get; } = [];

    public GunNote? NoteAt(float time)
    {
        var i = Timelines.LastAtOrBefore(records, time, r => r.Item1);
        if (i < 0) return null;

        var (_, f) = records[i];
        var remaining = f.End + offset - time;
        // Once remaining reaches zero, every state shows the ready note.
        return f.State switch
        {
            3 when remaining > 0
                => new GunNote(Tr.L("Infrarot-Suche aktiv, noch {0} s", AbilityReader.Seconds(remaining)), true),
            1 when remaining > 0
                => new GunNote(Tr.L("Infrarot-Suche fährt aus, {0} s", AbilityReader.Seconds(remaining)), false),
            0 or 4 when remaining > 0
                => new GunNote(Tr.L("Infrarot-Suche bereit in {0} s", AbilityReader.Seconds(remaining)), false),
            _ => new GunNote(Tr.L("Infrarot-Suche bereit"), true),
        };
    }
}
