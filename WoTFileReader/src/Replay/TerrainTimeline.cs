/*
 * Builds a timeline of terrain states for a replay from a base terrain and height patches. Build
 * keeps each patch that fits the grid, works out the time window in which its condition holds, and
 * checks recorded positions in that window against the patch's apply and revert heights through
 * FitOf. The window edges become sorted start times. At each start time, With merges the active
 * patches, the result is cached by the sorted zone names, and a new state is added only when the
 * merged terrain changes. At then returns the state in effect at a given time.
 */
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Das Gelände im Verlauf eines Replays: Grundgelände mit den jeweils aktiven Flicken.
/// </summary>
public sealed class TerrainTimeline
{
    /// <summary>
    /// Points where apply and revert heights differ by less than this cannot tell the two apart, so
    /// FitOf skips them.
    /// </summary>
    public const float MinDifference=0.3f;
    /// <summary>
    /// With fewer distinct usable points than this, FitOf answers Unknown.
    /// </summary>
    public const int MinSamples=20;
    /// <summary>
    /// Cell size in metres for dropping repeated points, and the largest median distance FitOf
    /// still accepts.
    /// </summary>
    public const float PlaceSize=0.5f;
    public const float MaxGap=0.5f;

    public MapTerrain Start=>states[0].Terrain;

    public IReadOnlyList<(float Time,MapTerrain Terrain)>States=>states;

    readonly(float Time,MapTerrain Terrain)[]states;

    TerrainTimeline((float,MapTerrain)[]states)=>this.states=states;

    /// <summary>
    /// States are sorted by time and the first starts at 0, so this returns the last state whose
    /// start is not after the given time. A negative time falls back to the first state. Example:
    /// with starts 0, 12 and 40, time 30 gives the state from 12.
    /// </summary>
    public MapTerrain At(float time)
    {
        var current=states[0].Terrain;
        foreach(var(start,terrain)in states)
        {
            if(start>time)
                break;
            current=terrain;
        }
        return current;
    }

    public static TerrainTimeline?Build(MapTerrain terrain,
        IReadOnlyList<MapTerrainZone>zones,
        IReadOnlyList<PrefabEntity>entities,
        IReadOnlyList<PositionSample>samples,
        bool sameRelease)
    {
        var candidates=new List<(MapTerrainPatch Patch,float From,float To)>();
        foreach(var zone in zones.Where(z=>z.Patch.Fits(terrain)))
        {
            if(!(interval(terrain,zone,entities)is var(from,to)))
                continue;
            // Only positions inside the half-open window [from, to) count as evidence.
            var fit=FitOf(terrain,zone.Patch,samples.Where(s=>s.Time>=from&&s.Time<to));
            // Ohne Belege zählt ein stets gültiger Flicken nur bei gleichem Stand.
            if(fit==PatchFit.Apply||
                fit==PatchFit.Unknown&&sameRelease&&zone.Switch==MapTerrainSwitch.Always)
                candidates.Add((zone.Patch,from,to));
        }
        if(candidates.Count==0)
            return null;

        // Time 0 is always added, and 0, negative and infinite ends are dropped. Example: windows
        // (0, ∞) and (15, 60) give the times 0, 15 and 60.
        var boundaries=candidates.SelectMany(a=>new[]{a.From,a.To})
            .Where(t=>t>0&&float.IsFinite(t)).Prepend(0f).Distinct().Order().ToList();
        var cache=new Dictionary<string,MapTerrain>();
        var states=new List<(float Time,MapTerrain Terrain)>();
        foreach(var time in boundaries)
        {
            // Removing duplicate zones and sorting them ordinally makes the key stable. Equal sets
            // then get the same MapTerrain instance, which the ReferenceEquals check below depends
            // on.
            var active=candidates.Where(a=>a.From<=time&&time<a.To)
                .Select(a=>a.Patch).DistinctBy(p=>p.Zone).OrderBy(p=>p.Zone,StringComparer.Ordinal).ToList();
            var key=string.Join(",",active.Select(p=>p.Zone));
            if(!cache.TryGetValue(key,out var combined))
                cache[key]=combined=With(terrain,active);
            // Neighbouring times with the same active set merge into one state.
            if(states.Count==0||!ReferenceEquals(states[^1].Terrain,combined))
                states.Add((time,combined));
        }
        return new(states.ToArray());
    }

    /// <summary>Zeitraum, in dem der Flicken gilt.</summary>
    /// <returns>null, wenn er nie gilt.</returns>
    static(float From,float To)?interval(MapTerrain terrain,
        MapTerrainZone zone,IReadOnlyList<PrefabEntity>entities)
    {
        switch(zone.Switch)
        {
            case MapTerrainSwitch.Always:
                return(0,float.PositiveInfinity);
            case MapTerrainSwitch.WithPart:
            {
                var named=entities.Where(e=>string.Equals(e.Name,zone.Part,
                    StringComparison.OrdinalIgnoreCase)).ToList();
                if(named.Count==0)
                    return null;
                var center=zone.Patch.Center(terrain);
                var nearest=named.MinBy(e=>zone.Position is{}position?
                    Vector3.Distance(e.Position,position)
                    :Vector2.Distance(new(e.Position.X,e.Position.Z),center));
                // Alle Exemplare an derselben Stelle wie das nächste zählen zusammen.
                var group=named.Where(e=>Vector3.Distance(e.Position,nearest.Position)<1).ToList();
                // If any copy in the group is never removed, the patch stays active to the end.
                // Otherwise it lasts until the last copy is removed.
                var removed=group.Any(e=>e.Removed is null)?float.PositiveInfinity
                    :group.Max(e=>e.Removed!.Value);
                return((zone.FromStart?0f:group.Min(e=>e.Created)),removed);
            }
            default:
            {
                // Der Flicken gilt ab dem ersten später erzeugten Prefab mit dem Namen als Präfix.
                var transition=entities.Where(e=>e.Created>1
                    &&zone.Part is not null
                    &&e.Name.StartsWith(zone.Part+"_",StringComparison.OrdinalIgnoreCase)
                    &&!e.Name.Contains("_normal",StringComparison.OrdinalIgnoreCase)
                    &&!e.Name.Contains("_scenario",StringComparison.OrdinalIgnoreCase))
                    .Min(e=>(float?)e.Created);
                // Min over an empty sequence of float? gives null here, so the patch never
                // applies.
                return transition is{}createdAt?(createdAt,float.PositiveInfinity):null;
            }
        }
    }

    /// <summary>Ob die Positionen eher zu den apply- oder zu den revert-Höhen passen.</summary>
    public static PatchFit FitOf(MapTerrain terrain,MapTerrainPatch patch,IEnumerable<PositionSample>samples)
    {
        // Sorts the list in place. For an even count it takes the upper middle value, so four
        // values give index 2.
        static float median(List<float>values){values.Sort();return values[values.Count/2];}
        var toApply=new List<float>();
        var toRevert=new List<float>();
        var seen=new HashSet<(int,int)>();
        foreach(var sample in samples)
        {
            if(sample.Coarse)
                continue;
            if(!(patch.At(terrain,sample.Position.X,sample.Position.Z)is var(apply,revert)))
                continue;
            if(MathF.Abs(apply-revert)<MinDifference)
                continue;
            // Only the first point in each cell counts, so standing still in one spot cannot
            // outweigh the other evidence.
            if(!seen.Add(((int)MathF.Floor(sample.Position.X/PlaceSize),(int)MathF.Floor(sample.Position.Z/PlaceSize))))
                continue;
            toApply.Add(MathF.Abs(sample.Position.Y-apply));
            toRevert.Add(MathF.Abs(sample.Position.Y-revert));
        }
        if(toApply.Count<MinSamples)
            return PatchFit.Unknown;
        var applyDistance=median(toApply);
        var revertDistance=median(toRevert);
        // Example: apply median 0.2 and revert median 0.6 gives Apply. Medians of 0.3 and 0.5 give
        // Unclear.
        if(applyDistance*2f<revertDistance&&applyDistance<=PlaceSize)
            return PatchFit.Apply;
        if(revertDistance*2f<applyDistance&&revertDistance<=PlaceSize)
            return PatchFit.Revert;
        return PatchFit.Unclear;
    }

    /// <summary>
    /// Das Gelände mit den angewandten Flicken; passt keiner, bleibt "terrain" unverändert.
    /// </summary>
    public static MapTerrain With(MapTerrain terrain,IEnumerable<MapTerrainPatch>patches)
    {
        float[]?heights=null;
        foreach(var patch in patches)
        {
            if(!patch.Fits(terrain))
                continue;
            // The heights are copied only once a patch fits. The input terrain is never changed,
            // and it is returned as is when no patch fits.
            heights??=(float[])terrain.Heights.Clone();
            var(offsetX,offsetZ)=patch.Origin(terrain);
            for(var iz=0;iz<patch.Height;iz++)
                for(var ix=0;ix<patch.Width;ix++)
                {
                    var index=iz*patch.Width+ix;
                    // The code adds the difference between apply and revert instead of writing the
                    // apply heights. Overlapping patches therefore add up, and differences up to
                    // 1e-3 are skipped.
                    var delta=patch.Apply[index]-patch.Revert[index];
                    if(MathF.Abs(delta)>1e-3f)
                        heights[(offsetZ+iz)*terrain.SamplesX+offsetX+ix]+=delta;
                }
        }
        return heights is null?terrain:terrain with{Heights=heights};
    }
}
