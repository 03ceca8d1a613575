using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace WoTFileReader.Replay;

/// <summary>
/// The destructible objects of a map, keyed by their (chunk, index) - the index is the object's
/// position in its chunk - each with the references it is destroyed with.
/// </summary>
public sealed class MapDestructibleLayout
{
    /// <summary>The top bit of a reference is the tree flag.</summary>
    public const uint TreeFlag = 0x80000000;

    /// <summary>
    /// Maps a chunk to the position of its first object in objects and the number of objects it
    /// holds.
    /// </summary>
    private readonly Dictionary<int, (int First, int Count)> chunks;

    /// <summary>
    /// Each entry is an inclusive range into references, so (3, 5) covers three references.
    /// </summary>
    private readonly (int First, int Last)[] objects;

    private readonly uint[] references;

    public MapDestructibleLayout(Dictionary<int, (int First, int Count)> chunks,
        (int First, int Last)[] objects, uint[] references)
    {
        this.chunks = chunks;
        this.objects = objects;
        this.references = references;
    }

    /// <summary>Number of destructible objects.</summary>
    public int Count => objects.Length;

    /// <summary>The (chunk, index) of every destructible object.</summary>
    public IEnumerable<(int Chunk, int Index)> Keys =>
        chunks.SelectMany(c => Enumerable.Range(0, c.Value.Count).Select(i => (c.Key, i)));

    /// <summary>The references of the destructible at the position, or an empty span when there are none.</summary>
    public ReadOnlySpan<uint> References(int chunk, int index)
    {
        // An unknown chunk, an index outside the chunk, or a chunk whose objects run past the end
        // of objects all give an empty span instead of throwing.
        if (!chunks.TryGetValue(chunk, out (int First, int Count) entry) || index < 0 || index >= entry.Count
            || entry.First + index >= objects.Length)
        {
            return default;
        }
        (int first, int last) = objects[entry.First + index];
        // A range that starts below zero, ends before it starts, or ends past the last reference
        // gives an empty span.
        return first >= 0 && last >= first && last < references.Length
            ? references.AsSpan(first, last - first + 1)
            : default;
    }
}

/// <summary>
/// One part of a destructible object: the model shown while it stands and the model shown once
/// it falls or breaks.
/// </summary>
/// <param name="Tree">the part is a tree-type module</param>
/// <param name="Falls">the module falls when it breaks</param>
/// <param name="Breaks">the module breaks when destroyed</param>
/// <param name="ModuleKind">ModuleKind of the module this part stands for</param>
/// <param name="Batch">batch of the part's model, or -1</param>
/// <param name="Slot">slot of the part's model within the batch</param>
/// <param name="DestroyedBatch">batch of the model shown when it falls or breaks, or -1</param>
/// <param name="Fall">how the module falls</param>
public readonly record struct DestructiblePart(bool Tree, bool Falls, bool Breaks, int ModuleKind,
    int Batch, int Slot, int DestroyedBatch, MapFallParameters Fall);

/// <summary>
/// The parts of every destructible object of a map, keyed by chunk and index.
/// </summary>
public sealed class MapDestructibleSet
{
    /// <summary>
    /// Keyed by Key(chunk, index): the chunk sits above bit 16 and only the low 16 bits of the
    /// index count, so chunk 2, index 5 gives 0x20005.
    /// </summary>
    private readonly Dictionary<int, DestructiblePart[]> parts;

    public MapDestructibleSet(Dictionary<int, DestructiblePart[]> parts)
    {
        this.parts = parts;
    }

    /// <summary>The key of the object at the position.</summary>
    public static int Key(int chunk, int index) => (chunk << 16) | (index & 0xffff);

    /// <summary>How many objects carry parts.</summary>
    public int Count => parts.Count;

    /// <summary>Every part of the object, or none.</summary>
    public IReadOnlyList<DestructiblePart> PartsOf(int chunk, int index) =>
        parts.GetValueOrDefault(Key(chunk, index)) ?? Array.Empty<DestructiblePart>();
}
