/*
 * Answers segment casts against placed map objects in two levels. The constructor turns each batch
 * with solid triangles into one shared Model and lists every instance with an invertible placement
 * in parallel per-instance arrays. A BoxTree is built over the instances' world boxes. Cast walks
 * that tree, and each instance it reaches carries the segment into model space and walks the
 * model's own triangle tree. One ref value, the nearest hit share so far, threads through both
 * walks and shrinks as hits are found. That lets every later box test prune more.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Ray casts against the solid triangles of a battlefield's placed map objects.
/// Foliage and alpha-cut draws are left out. Each model's triangle tree is built on
/// its first cast.
/// </summary>
public sealed class MapCollision
{
    /// <summary>
    /// Indexed by model number, which counts only batches that produced a model; modelOf maps an
    /// instance to it, while batchOf keeps the batch's own index.
    /// </summary>
    private readonly Model[] models;
    private readonly Matrix4x4[] inverses;
    /// <summary>
    /// These per-instance arrays run in parallel, and an instance's number is its position in them,
    /// the same number the tree hands to castInstance.
    /// </summary>
    private readonly int[] modelOf;
    private readonly int[] batchOf;
    private readonly int[] slotOf;
    private readonly bool[] startsHidden;
    private readonly Matrix4x4[] placed;
    private readonly BoxTree? tree;

    /// <summary>How many models have had their triangle tree built so far.</summary>
    public int BuiltModels { get; private set; }

    public MapCollision(IReadOnlyList<MapObjectBatch> batches)
    {
        var models = new List<Model>();
        var inverses = new List<Matrix4x4>();
        var modelOf = new List<int>();
        var batchOf = new List<int>();
        var slotOf = new List<int>();
        var placed = new List<Matrix4x4>();
        var lows = new List<Vector3>();
        var highs = new List<Vector3>();
        // Covers every batch, skipped or not, so it can be indexed directly by batchOf.
        startsHidden = batches.Select(b => b.StartsHidden).ToArray();
        for (var batch = 0; batch < batches.Count; batch++)
        {
            var source = batches[batch];
            // A batch with no solid triangles adds neither a model nor any instance.
            if (!Model.TryCreate(source, out var model))
                continue;
            models.Add(model);
            for (var slot = 0; slot < source.Instances.Length; slot++)
            {
                Matrix4x4 transform = source.Instances[slot];
                // An instance whose matrix has no inverse is dropped before anything is added, so
                // all the per-instance lists grow together and stay aligned.
                if (!Matrix4x4.Invert(transform, out var inverse))
                    continue;
                batchOf.Add(batch);
                slotOf.Add(slot);
                placed.Add(transform);
                var (low, high) = model.WorldBox(in transform);
                inverses.Add(inverse);
                // The model just added for this batch.
                modelOf.Add(models.Count - 1);
                lows.Add(low);
                highs.Add(high);
            }
        }
        this.models = models.ToArray();
        this.inverses = inverses.ToArray();
        this.modelOf = modelOf.ToArray();
        this.batchOf = batchOf.ToArray();
        this.slotOf = slotOf.ToArray();
        this.placed = placed.ToArray();
        // With no instances there is no tree, and Cast returns 1.
        tree = lows.Count > 0 ? new BoxTree(lows.ToArray(), highs.ToArray()) : null;
    }

    /// <summary>
    /// The share of the way from <paramref name="from"/> to <paramref name="to"/> at
    /// which the first solid triangle is hit, or 1 where nothing is. With a placement
    /// only instances still standing where they were placed count; without one, the
    /// batches that start hidden are skipped.
    /// </summary>
    public float Cast(Vector3 from, Vector3 to, IInstancePlacement? placement = null)
    {
        var best = 1f;
        // Starting at 1 means only hits inside the from-to segment count; each hit lowers best,
        // and the walk skips boxes entered beyond it.
        tree?.Walk(from, to - from, ref best, (int instance, ref float limit) => castInstance(instance, from, to, placement, ref limit));
        return best;
    }

    private void castInstance(int instance, Vector3 from, Vector3 to, IInstancePlacement? placement, ref float limit)
    {
        // With a placement, an instance counts as moved or removed when its current matrix is not
        // exactly equal to the one it was built with.
        var hidden = placement is not null
            ? placement.CurrentOf(batchOf[instance], slotOf[instance]) != placed[instance]
            : startsHidden[batchOf[instance]];
        if (hidden)
            return;
        // Vector3.Transform applies the full matrix and TransformNormal only its 3x3 part, so from
        // + t(to - from) maps to origin + t·direction; the hit parameter t therefore means the
        // same share in both spaces.
        Vector3 origin = Vector3.Transform(from, inverses[instance]);
        Vector3 direction = Vector3.TransformNormal(to - from, inverses[instance]);
        var model = models[modelOf[instance]];
        // A null tree means this is the model's first cast, which will build it.
        if (model.Triangles is null)
            BuiltModels++;
        model.Cast(origin, direction, ref limit);
    }

    private sealed class Model
    {
        /// <summary>
        /// Interleaved vertices of FloatsPerVertex floats each, position first and normal at offset
        /// 3; triangles are consecutive vertex triples, and solid holds the first vertex of each.
        /// </summary>
        private readonly float[] vertices;
        private readonly int[] solid;
        private readonly Vector3 low;
        private readonly Vector3 high;

        public BoxTree? Triangles { get; private set; }

        private Model(float[] vertices, int[] solid, Vector3 low, Vector3 high)
        {
            this.vertices = vertices;
            this.solid = solid;
            this.low = low;
            this.high = high;
        }

        public static bool TryCreate(MapObjectBatch batch, [NotNullWhen(true)] out Model? model)
        {
            model = null;
            var solid = new List<int>();
            // The bounds start inverted so the first Min and Max take the first position.
            var low = new Vector3(float.MaxValue);
            var high = new Vector3(float.MinValue);
            foreach (var draw in batch.Draws)
            {
                if (draw.Foliage || draw.AlphaCut > 0f)
                    continue;
                // Only whole triples are taken; for First 10 and Count 7 triangles start at 10 and
                // 13, and the one vertex left over is ignored.
                for (var first = draw.First; first + 2 < draw.First + draw.Count; first += 3)
                {
                    solid.Add(first);
                    for (var corner = 0; corner < 3; corner++)
                    {
                        Vector3 position = positionOf(batch.Vertices, first + corner);
                        low = Vector3.Min(low, position);
                        high = Vector3.Max(high, position);
                    }
                }
            }
            if (solid.Count == 0)
                return false;
            model = new Model(batch.Vertices, solid.ToArray(), low, high);
            return true;
        }

        /// <summary>The world-space box around the model's solid part under a placement.</summary>
        public (Vector3 Low, Vector3 High) WorldBox(in Matrix4x4 transform)
        {
            var worldLow = new Vector3(float.MaxValue);
            var worldHigh = new Vector3(float.MinValue);
            // Bits 0, 1 and 2 of corner pick low or high on X, Y and Z; rebounding the eight moved
            // corners gives a box holding the model even under rotation.
            for (var corner = 0; corner < 8; corner++)
            {
                Vector3 point = Vector3.Transform(
                    new Vector3(
                        (corner & 1) == 0 ? low.X : high.X,
                        (corner & 2) == 0 ? low.Y : high.Y,
                        (corner & 4) == 0 ? low.Z : high.Z
                    ),
                    transform
                );
                worldLow = Vector3.Min(worldLow, point);
                worldHigh = Vector3.Max(worldHigh, point);
            }
            return (worldLow, worldHigh);
        }

        public void Cast(Vector3 origin, Vector3 direction, ref float best)
        {
            Triangles ??= build();
            // The tree hands back an index into solid, which is mapped to the triangle's first
            // vertex.
            Triangles.Walk(origin, direction, ref best, (int triangle, ref float limit) => hit(solid[triangle], origin, direction, ref limit));
        }

        private BoxTree build()
        {
            var lows = new Vector3[solid.Length];
            var highs = new Vector3[solid.Length];
            for (var k = 0; k < solid.Length; k++)
            {
                Vector3 a = positionOf(vertices, solid[k]);
                Vector3 b = positionOf(vertices, solid[k] + 1);
                Vector3 c = positionOf(vertices, solid[k] + 2);
                lows[k] = Vector3.Min(a, Vector3.Min(b, c));
                highs[k] = Vector3.Max(a, Vector3.Max(b, c));
            }
            return new BoxTree(lows, highs);
        }

        /// <summary>
        /// Intersects one front-facing triangle with the ray, keeping the nearer hit.
        /// A triangle whose first vertex normal faces along the ray is skipped.
        /// </summary>
        private void hit(int first, Vector3 origin, Vector3 direction, ref float best)
        {
            // The normal's three floats follow the position's three in each vertex.
            var normal = first * MapObjectBatch.FloatsPerVertex + 3;
            // A dot of zero is still tested; only strictly positive dots are skipped.
            if (Vector3.Dot(direction, new Vector3(vertices[normal], vertices[normal + 1], vertices[normal + 2])) > 0f)
                return;
            Vector3 corner = positionOf(vertices, first);
            Vector3 edge1 = positionOf(vertices, first + 1) - corner;
            Vector3 edge2 = positionOf(vertices, first + 2) - corner;
            Vector3 p = Vector3.Cross(direction, edge2);
            var determinant = Vector3.Dot(edge1, p);
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(determinant) < 1e-9f)
                return;
            Vector3 offset = origin - corner;
            // u and v are the barycentric weights of edge1 and edge2; the hit lies inside only
            // when both are non-negative and their sum is at most 1.
            var u = Vector3.Dot(offset, p) / determinant;
            if (u < 0f || u > 1f)
                return;
            Vector3 q = Vector3.Cross(offset, edge1);
            var v = Vector3.Dot(direction, q) / determinant;
            if (v < 0f || u + v > 1f)
                return;
            // Measured in lengths of direction, so with direction set to to minus from it is the
            // share of the segment.
            var distance = Vector3.Dot(edge2, q) / determinant;
            // Hits behind the origin are ignored, and only a nearer hit replaces best.
            if (distance >= 0f && distance < best)
                best = distance;
        }

        private static Vector3 positionOf(float[] vertices, int vertex)
        {
            var start = vertex * MapObjectBatch.FloatsPerVertex;
            return new Vector3(vertices[start], vertices[start + 1], vertices[start + 2]);
        }
    }

    /// <summary>A bounding-box tree over items, split at the median of the longest axis.</summary>
    private sealed class BoxTree
    {
        /// <summary>
        /// Nodes covering this many items or fewer stay leaves.
        /// </summary>
        private const int LeafSize = 6;
        /// <summary>
        /// A permutation of item indices sorted in place per subtree, so each node's items sit in
        /// one contiguous range from First.
        /// </summary>
        private readonly int[] order;
        private readonly Vector3[] lows;
        private readonly Vector3[] highs;
        /// <summary>
        /// Stored in preorder: a node's left child sits directly after it, and its right child's
        /// index is kept in Right.
        /// </summary>
        private readonly List<Node> nodes = new();

        public BoxTree(Vector3[] lows, Vector3[] highs)
        {
            this.lows = lows;
            this.highs = highs;
            order = Enumerable.Range(0, lows.Length).ToArray();
            build(lows, highs, 0, order.Length);
        }

        private int build(Vector3[] lows, Vector3[] highs, int first, int count)
        {
            var low = new Vector3(float.MaxValue);
            var high = new Vector3(float.MinValue);
            for (var k = first; k < first + count; k++)
            {
                low = Vector3.Min(low, lows[order[k]]);
                high = Vector3.Max(high, highs[order[k]]);
            }
            var index = nodes.Count;
            // Added before its children so it keeps this index and its left child lands at index +
            // 1.
            nodes.Add(new Node(low, high, first, count, 0));
            if (count <= LeafSize)
                return index;
            Vector3 size = high - low;
            // Picks the longest axis, with ties going to X, then Y.
            var axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
            // Sorts by low plus high, twice the centre, which orders the same as the centre
            // itself.
            Array.Sort(
                order,
                first,
                count,
                Comparer<int>.Create((a, b) => (lows[a][axis] + highs[a][axis]).CompareTo(lows[b][axis] + highs[b][axis]))
            );
            // The range splits at its middle; 13 items give 6 on the left and 7 on the right.
            build(lows, highs, first, count / 2);
            var right = build(lows, highs, first + count / 2, count - count / 2);
            // Count 0 marks an inner node; the record is replaced because list entries of a struct
            // can't be changed in place.
            nodes[index] = nodes[index] with { Count = 0, Right = right };
            return index;
        }

        public void Walk(Vector3 origin, Vector3 direction, ref float best, Leaf leaf) =>
            walk(0, origin, direction, ref best, leaf);

        private void walk(int index, Vector3 origin, Vector3 direction, ref float best, Leaf leaf)
        {
            var node = nodes[index];
            // Skips a node when the ray over parameters 0 to best misses its box.
            if (!touches(node.Low, node.High, origin, direction, best))
                return;
            if (node.Count > 0)
            {
                // Each item's own box is tested against the current best before the callback,
                // which may shrink it for the next item.
                for (var k = node.First; k < node.First + node.Count; k++)
                    if (touches(lows[order[k]], highs[order[k]], origin, direction, best))
                        leaf(order[k], ref best);
                return;
            }
            // Left then right, with no ordering by distance.
            walk(index + 1, origin, direction, ref best, leaf);
            walk(node.Right, origin, direction, ref best, leaf);
        }

        /// <summary>
        /// A slab test: the entry and exit parameters on each axis are intersected, starting from
        /// the range 0 to best.
        /// </summary>
        private static bool touches(Vector3 low, Vector3 high, Vector3 origin, Vector3 direction, float best)
        {
            var near = 0f;
            var far = best;
            for (var axis = 0; axis < 3; axis++)
            {
                // A ray parallel to this axis hits the box only if its origin already lies within
                // the slab.
                if (Math.Abs(direction[axis]) < 1e-9f)
                {
                    if (origin[axis] < low[axis] || origin[axis] > high[axis])
                        return false;
                }
                else
                {
                    var enter = (low[axis] - origin[axis]) / direction[axis];
                    var leave = (high[axis] - origin[axis]) / direction[axis];
                    // Swapped so enter is the smaller parameter when the direction is negative.
                    if (enter > leave)
                        (enter, leave) = (leave, enter);
                    near = Math.Max(near, enter);
                    far = Math.Min(far, leave);
                    if (near > far)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// First and Count give a leaf's item range; Right is used only by inner nodes.
        /// </summary>
        private readonly record struct Node(Vector3 Low, Vector3 High, int First, int Count, int Right);
    }

    /// <summary>
    /// best is passed by ref so a leaf can lower the limit for the rest of the walk.
    /// </summary>
    private delegate void Leaf(int item, ref float best);
}
