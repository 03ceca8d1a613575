using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>One armor layer a shell passes, with the angle it meets the surface.</summary>
public readonly record struct ArmorLayer(float Distance, ArmorPlate Plate, double Angle);

/// <summary>
///   Casts a shot ray against a vehicle's plates, each in its own structure's
///   frame. The ray is taken into each frame by the inverse world matrix, so a
///   shell pointed at a turret sees the turret — whatever the hull is doing.
///   A structure whose pose cannot be inverted is skipped.
/// </summary>
public sealed class ArmorCollision
{
    /// <summary>Plates a shell can strike; module plates are left out.</summary>
    private readonly Piece[] pieces;

    /// <summary>
    /// Hits on one plate that lie closer than this along the ray count as one crossing, not two.
    /// </summary>
    private const float SameSurface = 0.002f;

    public VehicleArmorModel Model { get; }

    public ArmorCollision(VehicleArmorModel model)
    {
        Model  = model;
        // A plate needs at least three vertices to form a triangle. Its bounds are taken once
        // here, in the plate's own frame, and reused by every cast.
        pieces = [.. model.Plates.Where(p => p.Kind != PlateKind.Module && p.Triangles.Length >= 3)
                                 .Select(p =>
                                  {
                                      // Starting at the opposite extremes lets the first vertex
                                      // set both bounds.
                                      var min = new Vector3(float.MaxValue);
                                      var max = new Vector3(float.MinValue);
                                      foreach (var v in p.Triangles)
                                      {
                                          min = Vector3.Min(min, v);
                                          max = Vector3.Max(max, v);
                                      }
                                      return new Piece(p, min, max);
                                  })];
    }

    /// <summary>
    ///   World-space ray to the plates it crosses, nearest first: the plates
    ///   before the nearest main armour plate, then that plate. Nothing past
    ///   it is counted.
    /// </summary>
    public List<ArmorLayer> Cast(Vector3 origin, Vector3 direction,
                                 in Matrix4x4 hull, in Matrix4x4 turret, in Matrix4x4 gun)
    {
        var layers = new List<ArmorLayer>();

        // This holds the nearest main armour distance so far. It stays MaxValue when no main plate
        // is hit, so the cut below then drops nothing.
        var main = float.MaxValue;
        ArmorLayer? onMain = null;

        // Each candidate structure's inverse pose and ray, in its own frame.
        Span<(Vector3 origin, Vector3 dir, bool ok)> frames =
        [
            local(origin, direction, hull), local(origin, direction, turret), local(origin, direction, gun),
        ];

        foreach (var piece in pieces)
        {
            // Any part other than turret or gun takes the hull pose.
            var (origin0, direction0, ok) = frames[piece.Plate.Part switch
            {
                ArmorPart.Turret => 1,
                ArmorPart.Gun    => 2,
                _                => 0,
            }];
            if (!ok) continue;

            if (!hitsBox(origin0, direction0, piece.Min, piece.Max)) continue;

            var v = piece.Plate.Triangles;
            var isMainArmor = piece.Plate.Kind == PlateKind.Armor;
            // Trailing vertices that do not make a whole triangle are ignored.
            for (var i = 0; i + 2 < v.Length; i += 3)
            {
                var hit = intersect(origin0, direction0, v[i], v[i + 1], v[i + 2]);
                if (hit is null) continue;

                var (t, cos) = hit.Value;
                // Abs makes the angle the same whichever face is hit, and Min(1) stops rounding
                // from pushing Acos past its domain into NaN. A cos of 0.5 gives 60 degrees, with
                // 0 degrees being head-on.
                var angle = Math.Acos(Math.Min(1f, Math.Abs(cos))) * 180.0 / Math.PI;

                if (isMainArmor)
                {
                    // Main armour counts whichever face is struck, and only its nearest hit is
                    // kept.
                    if (t < main)
                    {
                        main   = t;
                        onMain = new ArmorLayer(t, piece.Plate, angle);
                    }
                }
                else if (cos < 0)   // other plate, struck on its outer face
                    layers.Add(new ArmorLayer(t, piece.Plate, angle));
            }
        }

        // Plates behind the main armour are not reached.
        layers.RemoveAll(l => l.Distance >= main);
        // The duplicate pass below needs hits on the same plate to sit next to each other, so the
        // list is sorted first.
        layers.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // A ray through an edge two triangles of one plate share hits it twice; keep one.
        for (var i = layers.Count - 1; i > 0; i--)
            if (ReferenceEquals(layers[i].Plate, layers[i - 1].Plate)
                && layers[i].Distance - layers[i - 1].Distance < SameSurface)
                layers.RemoveAt(i);

        // The main armour ends the list.
        if (onMain is { } m) layers.Add(m);

        return layers;
    }

    // A ray into a structure's own frame, its direction normalised there; a
    // pose that cannot be inverted gives ok = false.
    private static (Vector3 origin, Vector3 direction, bool ok) local(Vector3 origin, Vector3 direction,
                                                                      in Matrix4x4 toWorld)
        => Matrix4x4.Invert(toWorld, out var to)
            ? (Vector3.Transform(origin, to), Vector3.Normalize(Vector3.TransformNormal(direction, to)), true)
            : default;

    /// <summary>A plate with its bounds in its structure's frame, so a ray that
    ///   misses the box skips the triangle tests.</summary>
    private readonly record struct Piece(ArmorPlate Plate, Vector3 Min, Vector3 Max);

    private static bool hitsBox(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max)
    {
        // Starting at 0 rejects boxes wholly behind the origin, while a box holding the origin
        // still passes.
        var tNear = 0f;
        var tFar  = float.MaxValue;
        for (var i = 0; i < 3; i++)
        {
            float o = origin[i], d = dir[i], lo = min[i], hi = max[i];
            // A near-zero component would divide into infinity, so the ray is treated as parallel
            // to that slab instead.
            if (MathF.Abs(d) < 1e-8f)
            {
                if (o < lo || o > hi) return false;   // parallel, and the slab misses
                continue;
            }
            var t1 = (lo - o) / d;
            var t2 = (hi - o) / d;
            // A negative component swaps the slab's entry and exit.
            if (t1 > t2) (t1, t2) = (t2, t1);
            tNear = Math.Max(tNear, t1);
            tFar  = Math.Min(tFar, t2);
            if (tNear > tFar) return false;
        }
        return true;
    }

    /// <summary>Ray t and cos(angle between ray and normal); null on a miss.</summary>
    private static (float t, float cos)? intersect(Vector3 origin, Vector3 direction,
                                                   Vector3 a, Vector3 b, Vector3 c)
    {
        var edge1 = b - a;
        var edge2 = c - a;

        var h = Vector3.Cross(direction, edge2);
        var det = Vector3.Dot(edge1, h);
        // A near-zero determinant means the ray runs along the triangle's plane.
        if (MathF.Abs(det) < 1e-9f) return null;

        var inv  = 1f / det;
        var s    = origin - a;
        var u    = Vector3.Dot(s, h) * inv;
        if (u is < 0 or > 1) return null;

        var q = Vector3.Cross(s, edge1);
        var v = Vector3.Dot(direction, q) * inv;
        if (v < 0 || u + v > 1) return null;

        var t = Vector3.Dot(edge2, q) * inv;
        // Hits at or behind the origin are not counted.
        if (t <= 0) return null;

        // The normal follows the a, b, c winding, so a negative cos means the ray meets the face
        // the normal points out of.
        var normal = Vector3.Cross(edge1, edge2);
        var len    = normal.Length();
        // A zero-area triangle has no normal and counts as a miss.
        return len < 1e-12f ? null : (t, Vector3.Dot(normal, direction) / len);
    }
}
