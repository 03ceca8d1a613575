using System.Numerics;
using WoTFileReader.GameData;
using WoTFileReader.Replay;

namespace WoTFileReader.Armor;

/// <summary>
/// Per-part bounding boxes of a vehicle's armour plates. They turn the
/// replay's impact shares, which are given relative to a part's box rather
/// than in metres, back into points on the model.
/// </summary>
public sealed class VehicleHitModel
{
    // What rides the hull rather than sitting in it. Its extents would
    // stretch the box past the hull.
    private const string Attachments = "tankEquipment";
    /// <summary>
    /// Distance along the line, in model units, from the end that is off the box's faces, at which
    /// a hit is expected.
    /// </summary>
    private const float EndOffset = 0.5f;
    // Hits a little past either end of the shot's line still count.
    private const float Overshoot = 0.05f;

    private readonly Dictionary<ArmorPart, PartBox> parts = [];

    public VehicleHitModel(VehicleArmorModel armor)
    {
        foreach (IGrouping<ArmorPart, ArmorPlate> group in armor.Plates.GroupBy(p => p.Part))
        {
            Vector3 min = new(float.MaxValue);
            Vector3 max = new(float.MinValue);
            foreach (ArmorPlate plate in group.Where(p => p.Name != Attachments))
            {
                foreach (Vector3 vertex in plate.Triangles)
                {
                    min = Vector3.Min(min, vertex);
                    max = Vector3.Max(max, vertex);
                }
            }
            // Only true once a vertex was seen, so a part whose plates are all attachments gets no
            // box and its shots locate to null. Plates still keeps attachments for casting.
            if (min.X <= max.X)
                parts[group.Key] = new PartBox(min, max - min, [.. group]);
        }
    }

    /// <summary>The plate under a shot, found by casting along its line.</summary>
    /// <remarks>
    /// The shot's start and end shares are placed in the part's box, and the
    /// line between them is cast against every plate of that part. The angle
    /// is taken against whatever plate the line meets.
    /// </remarks>
    public LocatedImpact? Locate(ImpactPoint point)
    {
        if (!point.HasBox || !parts.TryGetValue(point.Part, out PartBox? box))
            return null;

        // Shares scale the box: Min (-1,0,-2), Size (2,1,4) and share (0.5,1,0.25) give (0,1,-1).
        Vector3 from = box.Min + box.Size * point.From;
        Vector3 to = box.Min + box.Size * point.To;
        float length = Vector3.Distance(from, to);
        // With start and end at the same share there is no line to cast along.
        if (length < 1e-4f)
            return null;

        Vector3 direction = (to - from) / length;
        bool startOn = onFace(point.From), endOn = onFace(point.To);
        // Cross every plate and keep the hit nearest the expected point rather
        // than the first.
        bool onFront = startOn && !endOn;
        // With length 3 and only the start on a face, expected is 2.5; only the end on a face
        // gives 0.5; neither or both gives 1.5.
        float expected = onFront ? length - EndOffset
            : endOn && !startOn ? EndOffset : length / 2;

        ArmorPlate? result = null;
        float nearest = float.MaxValue, hitDistance = 0;
        Vector3 normal = default;
        foreach (ArmorPlate plate in box.Plates)
        {
            Vector3[] triangles = plate.Triangles;
            // Vertices come in threes; one or two left over are skipped.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                float? hit = intersect(from, direction, triangles[i], triangles[i + 1], triangles[i + 2]);
                // Written with comparisons that fail on a NaN, so a shot whose
                // shares carry NaN places nothing.
                if (hit is not { } t || !(t >= -Overshoot && t <= length + Overshoot
                    && MathF.Abs(t - expected) < nearest))
                    continue;
                nearest = MathF.Abs(t - expected);
                hitDistance = t;
                result = plate;
                // The cross product's length is twice the triangle's area and
                // carries its orientation; the dot with the shot is the cosine
                // between them whichever way either points.
                normal = Vector3.Cross(triangles[i + 1] - triangles[i], triangles[i + 2] - triangles[i]);
            }
        }

        // Taking acos of the absolute cosine gives 0 for a shot along the normal and 90 for one
        // grazing the plate; 0.5 gives 60.
        float cosine = normal.LengthSquared() > 0 ? MathF.Abs(Vector3.Dot(Vector3.Normalize(normal), direction)) : 1;
        return result is null
            ? new LocatedImpact(point.Part, from + direction * expected, direction)
            // Rounding can push the dot a hair outside the range acos accepts.
            : new LocatedImpact(point.Part, from + direction * hitDistance, direction,
                result, Math.Acos(Math.Clamp((double)cosine, 0, 1)) * 180 / Math.PI);
    }

    // A share of exactly 0 or 1 on any axis puts the point on the box's face.
    private static bool onFace(Vector3 share)
        => share.X is 0 or 1 || share.Y is 0 or 1 || share.Z is 0 or 1;

    // Möller–Trumbore, which solves for where along the ray the triangle lies.
    private static float? intersect(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 edge1 = b - a, edge2 = c - a;
        Vector3 perpendicular = Vector3.Cross(direction, edge2);
        float determinant = Vector3.Dot(edge1, perpendicular);
        // Near zero the line runs parallel to the triangle's plane.
        if (MathF.Abs(determinant) < 1e-9f)
            return null;

        float inverse = 1 / determinant;
        Vector3 fromCorner = origin - a;
        float u = Vector3.Dot(fromCorner, perpendicular) * inverse;
        if (u < 0 || u > 1)
            return null;

        Vector3 q = Vector3.Cross(fromCorner, edge1);
        float v = Vector3.Dot(direction, q) * inverse;
        // Direction is unit length, so t is in model units and may be negative; the caller bounds
        // it by length and Overshoot.
        return v < 0 || u + v > 1 ? null : Vector3.Dot(edge2, q) * inverse;
    }

    private sealed record PartBox(Vector3 Min, Vector3 Size, ArmorPlate[] Plates);
}

/// <summary>Where a shot acted, read off the tank rather than vouched for.</summary>
/// <param name="At">The point the shot reached along its line.</param>
/// <param name="Direction">The shot's heading, from its start to its end point.</param>
/// <param name="Plate">The plate struck; `null` when no plate lies on the shot's line.</param>
/// <param name="Angle">Degrees between the shot and the struck plate's normal.</param>
public readonly record struct LocatedImpact(
    ArmorPart Part, Vector3 At, Vector3 Direction, ArmorPlate? Plate = null, double Angle = 0);
