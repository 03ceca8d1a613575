/*
 * Builds a step timeline of the burst charge stage from shot times and shot results, then answers
 * lookups by time. The constructor pairs close shots into bursts and merges them in time order
 * with qualifying hits that fall outside every burst window. It records the running stage after
 * each event. At returns the stage of the last change at or before the query, or 0 before the
 * first change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>Die Ladestufe zwischen zwei Feuerstößen: jeder durchschlagende Treffer auf ein
/// lebendes Ziel außerhalb eines Feuerstoßes hebt sie um eins bis zur nötigen Zahl, ein
/// Feuerstoß — zwei Schüsse kurz nacheinander — setzt sie zurück.</summary>
public sealed class ChargeableBurstTimeline
{
    private const float BurstWindow = 2.5f;
    private const float ResultDelay = 1.5f;

    private readonly List<(float Time, int Stage)> changes = [];

    public ChargeableBurstTimeline(IReadOnlyList<float> shots,
        IReadOnlyList<ShotResult> results, int needed)
    {
        var bursts = new List<(float Time, float Until)>();
        // When a pair is found, i++ skips its second shot so that shot cannot start another burst;
        // shots 10, 11 and 12 give one burst (10 to 12.5), and 12 stays unpaired.
        for (int i = 0; i + 1 < shots.Count; i++)
            if (shots[i + 1] - shots[i] < BurstWindow)
            {
                // The window runs until 1.5 s after the second shot, so results of the burst's own
                // shells that land late never add charge.
                bursts.Add((shots[i], shots[i + 1] + ResultDelay));
                i++;
            }
        // A result counts once however many qualifying hits it has, and is dropped if its time
        // lies inside any burst window, with both ends included.
        var events = (from r in results
                      where r.Hits.Any(h => h.Direct && !h.TargetWasDead
                                             && h.Outcome == ShotOutcome.Pierced)
                      select r.Time into time
                      where !bursts.Any(b => time >= b.Time && time <= b.Until)
                      select (Time: time, IsBurst: false))
            .Concat(bursts.Select(b => (Time: b.Time, IsBurst: true)))
            .OrderBy(e => e.Time)
            .ThenBy(e => e.IsBurst ? 0 : 1);
        int shown = 0;
        foreach (var (time, isBurst) in events)
        {
            // With needed 3, four hits in a row give stages 1, 2, 3, 3.
            shown = isBurst ? 0 : Math.Min(needed, shown + 1);
            changes.Add((time, shown));
        }
    }

    public int At(float time)
    {
        int stage = 0;
        foreach (var (t, s) in changes)
        {
            // The changes are already in time order, so the scan stops at the first later entry;
            // among entries with equal times, the last one wins.
            if (t > time) break;
            stage = s;
        }
        return stage;
    }
}
