/*
 * Describes the overcharge engine charges at a battle time. The constructor derives a clock offset
 * from charging records, and NoteAt reports the count out of a maximum, adding a countdown while a
 * charge refills.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Available overcharge engine-power charges.</summary>
public readonly record struct SurgeState(byte State, byte Charges, float Start, float End)
{
    public bool Charging => State == 1 && Start > 0;
}

/// <summary>Engine power charges consumed by overcharge and recharged over time.</summary>
public sealed class SurgeTimeline : IShotChargeTimeline
{
    private const int DefaultMax = 3;
    private readonly List<(float Time, SurgeState State)> records;
    private readonly float offset;

    public SurgeTimeline(List<(float Time, SurgeState State)> records)
    {
        this.records = records;
        var data = new List<float>();
        // Only the first record of each charging cycle is sampled, detected by Start differing
        // from the previous record, so repeated records of one cycle add no duplicate samples.
        for (int i = 0; i < records.Count; i++)
            if (records[i].State.Charging && (i == 0 || records[i - 1].State.Start != records[i].State.Start))
                data.Add(records[i].Time - records[i].State.Start);
        offset = ShotChargeReader.Offset(data);
    }
    public IReadOnlyList<float> Resets { get; } = Array.Empty<float>();
    public int MaxCharges { get; set; }
    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, static r => r.Time);
        if (i < 0) return null;
        var (_, state) = records[i];
        // An unset MaxCharges (0) or a negative value falls back to 3.
        int max = MaxCharges > 0 ? MaxCharges : DefaultMax;
        if (state.State == 2) return new(Tr.L("Erzwungenes Laden, Ladungen {0}/{1}", state.Charges, max), true);
        // The note is ready whenever at least one charge remains, even while the next charge is
        // still refilling.
        if (state.Charging && state.Charges < max && state.End + offset > time)
            return new(Tr.L("Ladungen {0}/{1}, nächste in {2} s", state.Charges, max, GunModeReader.Seconds(state.End + offset - time)), state.Charges > 0);
        return new(Tr.L("Ladungen {0}/{1}", state.Charges, max), state.Charges > 0);
    }
}
