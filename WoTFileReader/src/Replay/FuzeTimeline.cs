/*
 * Builds a timeline of the next shell's bonus from shot times, optional reload times and shot
 * results. Events are tagged 0 for a shot, 1 for a reload and 2 for a result. Results without a
 * direct hit on a live target are dropped. Ties are ordered shot, then reload, then result. Each
 * shot and each reload records None, and a kept result records its bonus. At and NoteAt read the
 * latest change.
 */
using System.Collections.Generic;
using System.Linq;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Der Bonus der nächsten Granate: ein direkter Treffer auf ein noch lebendes Ziel
/// verstärkt sie — nach einem Durchschlag im Schaden, sonst im Durchschlag.</summary>
public sealed class FuzeTimeline
{
    private readonly List<(float Time, Boost Boost)> changes = [];

    public FuzeTimeline(IReadOnlyList<float> shots, IReadOnlyList<ShotResult> results,
        IReadOnlyList<float>? reloads = null)
    {
        // Damage needs at least one pierced hit among the qualifying hits; otherwise a qualifying
        // result gives Penetration.
        var events = shots.Select(t => (Time: t, Kind: 0, Boost: Boost.None))
            .Concat((reloads ?? []).Select(t => (Time: t, Kind: 1, Boost: Boost.None)))
            .Concat(from r in results
                    select (Time: r.Time, Kind: 2,
                        Boost: r.Hits.Where(h => h.Direct && !h.TargetWasDead).ToList() is { Count: > 0 } hits
                            ? hits.Any(h => h.Outcome == ShotOutcome.Pierced) ? Boost.Damage : Boost.Penetration
                            : Boost.None))
            .Where(e => e.Kind != 2 || e.Boost != Boost.None)
            .OrderBy(e => e.Time)
            .ThenBy(e => e.Kind);
        // Ein Treffer zwischen einem Nachladen und dem nächsten Schuss ändert den Bonus nicht.
        bool armed = false;
        foreach (var (time, kind, boost) in events)
        {
            bool skip = kind == 2 && armed;
            // A reload arms the skip, later results keep it armed, and the next shot clears it;
            // shot 10, hit at 10.8, reload 12, hit at 12.5 give None, Damage, None, and the 12.5
            // hit is skipped.
            armed = kind == 1 || (armed && kind != 0);
            if (!skip) changes.Add((time, boost));
        }
    }

    public Boost At(float time)
    {
        int index = Timelines.LastAtOrBefore(changes, time, c => c.Time);
        return index >= 0 ? changes[index].Boost : Boost.None;
    }

    /// <summary>
    /// None gives no note.
    /// </summary>
    public GunNote? NoteAt(float time) => At(time) switch
    {
        Boost.Damage => new GunNote(Tr.L("Nächste Granate: mehr Schaden"), true),
        Boost.Penetration => new GunNote(Tr.L("Nächste Granate: mehr Durchschlag"), true),
        _ => null,
    };

    public enum Boost { None, Damage, Penetration, }
}
