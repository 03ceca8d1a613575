using System.Collections.Generic;
using System.Linq;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Der Wechsler der Granatwerte: solange er aktiv ist, zeigt er den Hinweis
/// „Granatwerte geändert“; seine Nachladedauern werden zu Rückstellzeitpunkten, wie beim
/// Umschalten der Ladungen.</summary>
public sealed class SwitcherTimeline : IShotChargeTimeline
{
    private readonly List<(float Time, bool Alive, float Reload)> records;

    public SwitcherTimeline(List<(float Time, bool Alive, float Reload)> records)
    {
        this.records = records;
        var starts = new List<float>();
        // A start is taken only where a positive reload differs from the previous sample, so one
        // reload seen repeatedly counts once; Time 30 with Reload 8 gives 22.
        for (int i = 0; i < records.Count; i++)
            if (records[i].Reload > 0 && (i == 0 || records[i - 1].Reload != records[i].Reload))
                starts.Add(records[i].Time - records[i].Reload);
        float offset = ShotChargeReader.Offset(starts);
        // Each distinct positive reload length, shifted by the same offset, becomes one reset
        // time.
        Resets = [.. records.Select(r => r.Reload).Where(t => t > 0).Distinct().Select(t => t + offset)];
    }

    public IReadOnlyList<float> Resets { get; }

    public GunNote? NoteAt(float time)
    {
        int index = Timelines.LastAtOrBefore(records, time, r => r.Time);
        if (index < 0 || !records[index].Alive) return null;
        return new GunNote(Tr.L("Granatwerte geändert"), true);
    }
}
