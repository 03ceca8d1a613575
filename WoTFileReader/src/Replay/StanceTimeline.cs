/*
 * Produces a note for the nitro or terrain observation equipment. An active phase with an end time
 * takes precedence and is shown as a countdown. Otherwise the energy of the mode selected by bit 0
 * is shown as a whole percentage.
 */
using System.Globalization;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Passive, terrain-observation and nitro gun-mode energies.</summary>
public readonly record struct StanceState(byte State, float FightEnergy, float TurboEnergy,
    float PassiveStart, float TurboStart, float TurboEnd, float FightStart, float FightEnd)
{
    public bool Turbo => (State & 1) != 0;
    /// <summary>
    /// End values of 1 or less count as no end time, so the flag bit alone does not make a phase
    /// active.
    /// </summary>
    public bool FightActive => (State & 4) != 0 && FightEnd > 1;
    public bool TurboActive => (State & 8) != 0 && TurboEnd > 1;
}

/// <summary>
/// Bit 0 selects nitro gun mode; bit 3 nitro consumption; bit 2 terrain observation
/// device. An energy of at least 99.5 counts as full charge.
/// </summary>
public sealed class StanceTimeline : IShotChargeTimeline
{
    private readonly List<(float Time, StanceState State)> records;
    private readonly float offset;
    public StanceTimeline(List<(float Time, StanceState State)> records)
    {
        this.records = records;
        // Only records with PassiveStart above 1 feed the offset, each giving Time minus
        // PassiveStart.
        offset = ShotChargeReader.Offset(records.Where(static r => r.State.PassiveStart > 1).Select(r => r.Time - r.State.PassiveStart));
    }
    public IReadOnlyList<float> Resets { get; } = Array.Empty<float>();
    public GunNote? NoteAt(float time)
    {
        int i = Timelines.LastAtOrBefore(records, time, static r => r.Time);
        if (i < 0) return null;
        var s = records[i].State;
        // Observation is checked first, so when both phases are active only the observation
        // countdown appears.
        if (s.FightActive && s.FightEnd + offset > time)
            return new(Tr.L("Sichtgerät aktiv, noch {0} s", GunModeReader.Seconds(s.FightEnd + offset - time)), true);
        if (s.TurboActive && s.TurboEnd + offset > time)
            return new(Tr.L("Nachbrenner aktiv, noch {0} s", GunModeReader.Seconds(s.TurboEnd + offset - time)), true);
        float energy = s.Turbo ? s.TurboEnergy : s.FightEnergy;
        // Floor shows 99.7 as 99 while the note still counts as full, since readiness uses 99.5.
        string percent = MathF.Floor(energy).ToString("0", CultureInfo.CurrentCulture);
        return new(s.Turbo ? Tr.L("Nachbrenner {0} %", percent) : Tr.L("Sichtgerät {0} %", percent), energy >= 99.5f);
    }
}
