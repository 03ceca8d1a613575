namespace WoTFileReader.Replay;

using System.Numerics;

/// <summary>Zerstörungsverlauf eines Kampfs: zerstörte Objekte und Szenario-Änderungen (<c>_create</c>/<c>_remove</c>), nach Zeit sortiert.</summary>
public sealed class DestructionTimeline
{
    /// <summary>Dauer der Fallbewegung in Sekunden.</summary>
    public const float FallSeconds = 1.2f;

    /// <summary>Anteil des Federwinkels, der vom Neigungswinkel abgezogen wird.</summary>
    private const float SpringShare = 0.75f;

    /// <summary>Zerbrochene Säulen liegen flach: das Modell kippt um <c>π/2</c> um die x-Achse.</summary>
    private const float ColumnPitch = MathF.PI / 2;

    /// <summary>Höchster Abstand zwischen einem Vorkommen und dem Szenario-Teil, dem es zugeordnet wird.</summary>
    private const float ScenarioMatchDistance = 2.0f;

    private DestructionTimeline(List<DestructionChange> changes, int events)
    {
        Changes = changes;
        Events = events;
    }

    public IReadOnlyList<DestructionChange> Changes { get; }
    public int Events { get; }

    /// <summary>Legt das Kampfgeschehen an (<c>Destruction</c> + <c>Entities</c>). Bei Lesefehlern bleibt der Objektsatz unverändert.</summary>
    public static MapObjectSet Attach(MapObjectSet objects, string replayPath)
    {
        // Only zones whose switch is not static need replay entities. Without destructibles,
        // scenario parts or such zones, the replay is never opened.
        var hasZones = objects.TerrainZones.Any(z => z.Switch != MapTerrainSwitch.Always);
        if (objects.Destructibles == null && objects.Scenario.Count == 0 && !hasZones)
        {
            return objects;
        }
        try
        {
            using var replay = ReplayStream.Read(replayPath);
            // The timeline stays null when the set has no destructibles. Scenario changes can
            // still be merged into that null timeline below.
            var timeline = objects.Destructibles == null ? null : Build(objects.Destructibles, DestructibleReader.Read(replay));
            if (objects.Scenario.Count == 0)
            {
                return objects with
                {
                    Destruction = timeline,
                    Entities = hasZones ? PrefabEntityReader.Read(replay) : Array.Empty<PrefabEntity>(),
                };
            }
            // Lose Szenario-Teile an ihr erstes Vorkommen setzen; dann die Kollision neu aufbauen.
            var entities = PrefabEntityReader.Read(replay);
            var laid = PlaceLooseParts(objects, entities);
            // PlaceLooseParts returns the same instance when it moved nothing. Collision is
            // rebuilt only when batches were actually replaced and the set already had collision.
            if (!ReferenceEquals(laid, objects) && objects.Collision != null)
            {
                laid = laid with { Collision = new MapCollision(laid.Batches) };
            }
            // The laid set is passed on, so moved parts are no longer loose and are matched by
            // their new position.
            return laid with { Destruction = Merge(timeline, ScenarioChanges(laid, entities)), Entities = entities };
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            // Any recoverable failure discards all partial results and returns the untouched input
            // set.
            ErrorLog.Write($"Zerstörte Objekte lesen: {replayPath}", ex);
            return objects;
        }
    }

    /// <summary>Zerstörungsverlauf und Szenario-Verlauf in einer Zeitfolge (stabil: Verlauf zuerst).</summary>
    public static DestructionTimeline? Merge(DestructionTimeline? destroyed, IReadOnlyList<DestructionChange> scenario)
    {
        if (scenario.Count == 0)
        {
            return destroyed;
        }
        // The index tie-break keeps destruction changes ahead of scenario changes with an equal
        // time. For example, a destruction and a scenario change both at 5.0 stay in that order.
        var merged = (destroyed?.Changes ?? Array.Empty<DestructionChange>()).Concat(scenario)
            .Select((change, index) => (change, index))
            .OrderBy(c => c.change.Time).ThenBy(c => c.index)
            .Select(c => c.change).ToList();
        // Events counts only the destruction events; scenario changes add none.
        return new DestructionTimeline(merged, destroyed?.Events ?? 0);
    }

    /// <summary>Setzt lose Szenario-Teile an die Position ihres ersten Vorkommens im Replay.</summary>
    public static MapObjectSet PlaceLooseParts(MapObjectSet set, IReadOnlyList<PrefabEntity> entities)
    {
        MapObjectBatch[]? batches = null;
        MapScenarioPart[]? scenario = null;
        for (var i = 0; i < set.Scenario.Count; i++)
        {
            var part = set.Scenario[i];
            // Sorting by creation time makes moves[0] the earliest occurrence.
            var moves = entities.Where(e => string.Equals(e.Name, part.Name, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.Created).ToList();
            if (!part.Loose || moves.Count == 0)
            {
                continue;
            }
            // Arrays are copied only once a loose part actually matches. Otherwise the caller's
            // set stays unshared and is returned by reference.
            batches ??= set.Batches.ToArray();
            scenario ??= [.. set.Scenario];
            var move = Matrix4x4.CreateTranslation(moves[0].Position);
            foreach (var batch in part.Batches.Where(b => b >= 0 && b < batches.Length))
            {
                // System.Numerics uses row vectors, so multiplying on the right adds the offset
                // after the instance's own transform. For example, an instance at (1,0,2) with
                // offset (10,0,5) ends up at (11,0,7).
                batches[batch] = batches[batch] with { Instances = batches[batch].Instances.Select(instance => instance * move).ToArray() };
            }
            // Clearing Loose makes ScenarioChanges treat the part as positioned.
            scenario[i] = part with { Position = moves[0].Position, Loose = false };
        }
        return batches == null ? set : set with { Batches = batches, Scenario = scenario };
    }

    /// <summary>Szenario-Verläufe: je Teil die Folge aus <c>_create</c> (erscheint) und <c>_remove</c> (verschwindet).
    ///
    /// Gibt es mehrere Teile gleichen Namens, werden ihnen die Vorkommen über die Nähe
    /// (<see cref="ScenarioMatchDistance"/>) zugeordnet.</summary>
    public static IReadOnlyList<DestructionChange> ScenarioChanges(MapObjectSet set, IReadOnlyList<PrefabEntity> entities)
    {
        var changes = new List<DestructionChange>();
        // This is true when the replay records any entity named like a scenario part. Without it,
        // unmatched active parts are left standing.
        var hasTrace = entities.Any(e => set.Scenario.Any(p => string.Equals(p.Name, e.Name, StringComparison.OrdinalIgnoreCase)));
        foreach (var group in set.Scenario.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            var occurrences = entities.Where(e => string.Equals(e.Name, group.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            var positioned = group.ToList();
            // Loose parts receive no changes at all.
            foreach (var part in positioned.Where(p => !p.Loose))
            {
                // Ein einzelnes Teil erhält alle Vorkommen seines Namens, sonst nur die nahe gelegenen.
                var places = positioned.Count == 1 ? occurrences
                    : occurrences.Where(e => Vector3.Distance(e.Position, part.Position) <= ScenarioMatchDistance).ToList();
                // This tests the occurrences of the whole name, not the nearby places. An active,
                // non-root part is removed from time 0 only when its name never occurs.
                if (occurrences.Count == 0 && hasTrace && part.Active && !part.Root)
                {
                    // Aktives Teil ohne Vorkommen: von Beginn an entfernt.
                    addScenarioChanges(changes, set, part, 0, false);
                    continue;
                }
                var first = true;
                foreach (var create in places.OrderBy(e => e.Created))
                {
                    // Ein aktives Teil steht von Anfang an; sein erstes Vorkommen ist dann keine Änderung.
                    if (!first || !part.Active)
                    {
                        addScenarioChanges(changes, set, part, create.Created, true);
                    }
                    if (create.Removed is { } removed)
                    {
                        addScenarioChanges(changes, set, part, removed, false);
                    }
                    first = false;
                }
            }
        }
        // CountAt's binary search needs the list sorted by time.
        return changes.OrderBy(c => c.Time).ToList();
    }

    private static void addScenarioChanges(List<DestructionChange> changes, MapObjectSet set, MapScenarioPart part, float time, bool appears)
    {
        foreach (var batch in part.Batches.Where(b => b >= 0 && b < set.Batches.Count))
        {
            for (var slot = 0; slot < set.Batches[batch].Instances.Length; slot++)
            {
                // Every instance of each batch of the part switches at once and instantly, with no
                // fall and no debris batch.
                changes.Add(new(time, batch, slot, -1, false, 0, 0, 0, true, appears));
            }
        }
    }

    /// <summary>Zerstörungsverlauf aus den Ereignislisten; <c>null</c> ohne Objektsatz oder wenn ein Ereignis kein bekanntes Teil trifft.</summary>
    public static DestructionTimeline? Build(MapDestructibleSet set, IReadOnlyList<DestructibleEvent> events)
    {
        if (set == null)
        {
            return null;
        }
        var changes = new List<DestructionChange>();
        // The earliest event wins for each instance. Later events that hit the same instance add
        // nothing.
        var done = new HashSet<(int Batch, int Slot)>(); // jede Instanz nur einmal
        foreach (var ev in events.OrderBy(e => e.Time))
        {
            var parts = set.PartsOf(ev.Chunk, ev.Index);
            // Welche Teile ein Ereignis trifft, hängt von seiner Art ab; Modul-Ereignisse nur Teile ihres Modultyps.
            var hit = parts.Where(p => ev.Kind switch
            {
                DestructibleKind.Tree => p.Tree,
                DestructibleKind.Column => !p.Tree && p.Falls,
                DestructibleKind.Module => !p.Tree && p.Breaks && p.ModuleKind == ev.Module,
                _ => !p.Tree && p.Breaks,
            }).ToList();
            if (hit.Count == 0)
            {
                // A single event that matches no part discards the whole timeline, not just that
                // event.
                return null;
            }
            foreach (var part in hit)
            {
                // Parts with a negative batch still count as hit but produce no change.
                if (part.Batch >= 0 && done.Add((part.Batch, part.Slot)))
                {
                    // Trees and columns fall and get no debris batch. Everything else is swapped
                    // for its DestroyedBatch instance.
                    var falls = ev.Kind is DestructibleKind.Column or DestructibleKind.Tree;
                    // Example: a tree with pitch 0.5 and spring angle 0.2 gives 0.5 − 0.75·0.2 =
                    // 0.35.
                    var pitch = (ev.Kind == DestructibleKind.Tree ? ev.PitchAngle : ColumnPitch) - SpringShare * part.Fall.SpringAngle;
                    changes.Add(new(ev.Time, part.Batch, part.Slot, falls ? -1 : part.DestroyedBatch,
                        falls, ev.YawAngle, pitch, part.Fall.BuryDepth, ev.Initial, false));
                }
            }
        }
        return new DestructionTimeline(changes, events.Count);
    }

    /// <summary>Anzahl der Änderungen, die zur Zeit <paramref name="time"/> schon angewendet sind — binär gesucht
    /// über die nach Zeit sortierten Änderungen.</summary>
    public int CountAt(float time)
    {
        var low = 0;
        var high = Changes.Count;
        while (low < high)
        {
            // This finds the upper bound, so changes at exactly the given time count as applied.
            // For example, times [1,2,2,3] at time 2 give 3.
            var mid = (low + high) / 2;
            if (Changes[mid].Time <= time)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }
        return low;
    }

    /// <summary>Geneigtes Modell: um den Ursprung drehen, dann vertikal absenken (<c>dh = depth × scale × sin pitch</c>).</summary>
    public static Matrix4x4 Fallen(Matrix4x4 rest, float yaw, float pitch, float buryDepth)
    {
        var place = rest.Translation;
        // The scale is the length of the model's up axis (second row).
        var scale = new Vector3(rest.M21, rest.M22, rest.M23).Length();
        var turned = rest;
        turned.Translation = Vector3.Zero;
        // The yaw is undone, the model is tilted about x, and the yaw is redone. This tilts it
        // about the horizontal axis across its fall direction.
        turned = turned * Matrix4x4.CreateRotationY(-yaw) * Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateRotationY(yaw);
        // Example: depth 0.5, scale 2, pitch π/2 sinks 1.0. At pitch 0 the model does not sink.
        turned.Translation = place - new Vector3(0, buryDepth * scale * MathF.Sin(pitch), 0);
        return turned;
    }
}
