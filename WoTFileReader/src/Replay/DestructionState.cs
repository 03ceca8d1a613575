namespace WoTFileReader.Replay;

using System.Numerics;

/// <summary>Zustand der Objektinstanzen zu einer Wiedergabezeit, aus dem Zerstörungsverlauf fortgeschrieben.
/// Ein Sprung des Wiedergabekopfes wendet Änderungen an oder nimmt sie zurück; fallende Objekte werden
/// innerhalb von <see cref="DestructionTimeline.FallSeconds"/> weiterbewegt.</summary>
public sealed class DestructionState(MapObjectSet set, DestructionTimeline timeline) : IInstancePlacement
{
    /// <summary>
    /// The first applied changes of the timeline are in effect.
    /// </summary>
    private int applied;
    /// <summary>
    /// These are per-batch working copies, so the set's own arrays are never written.
    /// </summary>
    private readonly Dictionary<int, Matrix4x4[]> current = [];
    /// <summary>
    /// The same set is returned by every Update and is cleared on the next call.
    /// </summary>
    private readonly HashSet<int> dirty = [];
    /// <summary>Wiedergabezeit der letzten Auswertung.</summary>
    private float lastTime = float.NegativeInfinity;

    /// <summary>Aktuelle Lage einer Instanz; ausgeblendete Instanzen sind <c>default</c>.</summary>
    public Matrix4x4 CurrentOf(int batch, int slot)
    {
        if (batch < 0 || batch >= set.Batches.Count || slot < 0 || slot >= set.Batches[batch].Instances.Length)
        {
            return default;
        }
        var b = set.Batches[batch];
        return current.TryGetValue(batch, out var copy) ? copy[slot] : (b.StartsHidden ? default : b.Instances[slot]);
    }

    /// <summary>Aktuelle Instanzen eines Batches; beim ersten Zugriff eine Kopie des eingelesenen Batches.</summary>
    public Matrix4x4[] InstancesOf(int batch) => current.TryGetValue(batch, out var copy) ? copy : Instances(batch);

    /// <summary>
    /// A batch that starts hidden begins as all-default matrices instead of a clone.
    /// </summary>
    private Matrix4x4[] Instances(int batch) => current.TryGetValue(batch, out var copy) ? copy
        : current[batch] = set.Batches[batch].StartsHidden ? new Matrix4x4[set.Batches[batch].Instances.Length] : (Matrix4x4[])set.Batches[batch].Instances.Clone();

    public IReadOnlyCollection<int> Update(float time)
    {
        dirty.Clear();
        var changes = timeline.Changes;
        var to = timeline.CountAt(time);
        // Undoing in reverse order restores a slot that several changes touched to its earliest
        // state.
        for (var i = applied - 1; i >= to; i--)
        {
            place(changes[i], time, false);
        }
        for (var i = applied; i < to; i++)
        {
            place(changes[i], time, true);
        }
        // Bereits angewendete Fallbewegungen der letzten FallSeconds weiterführen.
        var pending = MathF.Min(time, lastTime) - DestructionTimeline.FallSeconds;
        // The walk stops at the first older change, which relies on time order.
        for (var i = Math.Min(applied, to) - 1; i >= 0 && changes[i].Time >= pending; i--)
        {
            if (changes[i].Falls && !changes[i].Instant)
            {
                place(changes[i], time, true);
            }
        }
        applied = to;
        lastTime = time;
        return dirty;
    }

    /// <summary>Wendet eine Änderung an oder nimmt sie zurück: Fallbewegung, Ein-/Ausblenden und Trümmerinstanz.</summary>
    private void place(DestructionChange change, float time, bool done)
    {
        if (change.Batch < 0 || change.Batch >= set.Batches.Count || change.Slot < 0 || change.Slot >= set.Batches[change.Batch].Instances.Length)
        {
            return;
        }
        var rest = set.Batches[change.Batch].Instances[change.Slot];
        var placed = Instances(change.Batch);
        if (change.Falls)
        {
            // Tau^2: langsamer Start der Fallbewegung.
            var tau = change.Instant ? 1 : Math.Clamp((time - change.Time) / DestructionTimeline.FallSeconds, 0f, 1f);
            placed[change.Slot] = done ? DestructionTimeline.Fallen(rest, change.Yaw, change.Pitch * tau * tau, change.BuryDepth) : rest;
        }
        else
        {
            // An applied appearance or an undone removal shows the instance; the other two cases
            // hide it.
            placed[change.Slot] = done == change.Appears ? rest : default;
        }
        dirty.Add(change.Batch);
        // Trümmerinstanz im Ersatz-Batch ein- oder ausblenden.
        if (change.DestroyedBatch >= 0 && change.DestroyedBatch < set.Batches.Count
            && change.Slot < set.Batches[change.DestroyedBatch].Instances.Length)
        {
            Instances(change.DestroyedBatch)[change.Slot] = done ? set.Batches[change.DestroyedBatch].Instances[change.Slot] : default;
            dirty.Add(change.DestroyedBatch);
        }
    }
}
