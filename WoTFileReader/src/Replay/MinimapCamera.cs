using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Where the player is looking, in the units the minimap uses. This is a ground position,
/// a yaw in radians, and the half angle of the view cone in radians.
///
/// <see cref="From"/> folds a replay camera's eye, yaw and projection into those numbers.
/// </summary>
public readonly record struct MinimapCamera(Vector2 Position, float Yaw, float HalfAngle)
{
    /// <summary>The player's ground position, in world metres.</summary>
    public Vector2 Position { get; init; } = Position;

    /// <summary>The bearing the player faces, in radians.</summary>
    public float Yaw { get; init; } = Yaw;

    /// <summary>Half of the view cone's angle, in radians.</summary>
    public float HalfAngle { get; init; } = HalfAngle;

    /// <summary>
    /// Builds a camera from its eye position, yaw, the tangent of half its field of view and its aspect.
    /// The ground plane takes world x and world z. The aspect is clamped to 0.2–5.
    /// </summary>
    public static MinimapCamera From(Vector3 eye, float yaw, float tanHalfFov, float aspect) =>
        new(new Vector2(eye.X, eye.Z), yaw, MathF.Atan(tanHalfFov * Math.Clamp(aspect, 0.2f, 5f)));

    /// <summary>
    /// Whether this camera differs from <paramref name="other"/> by more than the given
    /// distance in metres, or by more than the given angle in yaw or half angle. By default
    /// these are one metre and about half a degree.
    /// </summary>
    public bool DiffersFrom(MinimapCamera other, float meters = 1, float radians = 0.0087f) =>
        Vector2.Distance(Position, other.Position) > meters ||
        MathF.Abs(angleBetween(Yaw, other.Yaw)) > radians ||
        MathF.Abs(HalfAngle - other.HalfAngle) > radians;

    /// <summary>
    /// The view cone this camera casts on <paramref name="map"/>, in unit minimap coordinates,
    /// with edges <paramref name="length"/> long. The apex is clamped onto the map, and
    /// <see cref="MinimapCameraShape.Outside"/> tells whether that clamping happened.
    /// </summary>
    public MinimapCameraShape On(MapView map, float length)
    {
        Vector2 position = map.ToMinimap(Position.X, Position.Y);
        Vector2 apex = new(Math.Clamp(position.X, 0f, 1f), Math.Clamp(position.Y, 0f, 1f));

        Vector2 edge(float angle)
        {
            // Dividing by the map's world extent turns a world direction into unit minimap space,
            // so the cone keeps its true angle on non-square maps. With a map 1000 m wide and 500
            // m tall, yaw 45° gives (0.707/1000, -0.707/500), whose y part is twice its x part.
            Vector2 direction = new(
                MathF.Sin(angle) / (map.Max.X - map.Min.X),
                -MathF.Cos(angle) / (map.Max.Y - map.Min.Y));
            // Normalizing after the scaling keeps every edge exactly length long, whatever the
            // map's size.
            return apex + Vector2.Normalize(direction) * length;
        }

        // Clamp returns an in-range value unchanged, so exact equality shows whether any clamping
        // happened.
        bool outside = apex != position;
        return new MinimapCameraShape(apex, edge(Yaw - HalfAngle), edge(Yaw + HalfAngle), edge(Yaw), outside);
    }

    /// <summary>
    /// Yields the signed difference folded into [-π, π], so yaws on either side of the wrap count
    /// as close.
    /// </summary>
    private static float angleBetween(float a, float b)
    {
        // C# % keeps the sign of a - b, leaving (-2π, 2π). For a = 0.1 and b = 2π - 0.1 this is
        // about -6.08, and adding 2π gives 0.2.
        float difference = (a - b) % (2 * MathF.PI);
        return difference > MathF.PI
            ? difference - 2 * MathF.PI
            : difference < -MathF.PI
                ? difference + 2 * MathF.PI
                : difference;
    }
}

/// <summary>The view cone a camera casts on the minimap, in unit coordinates.</summary>
/// <remarks>
/// <see cref="Apex"/> is the camera's position, clamped onto the map. <see cref="Left"/>,
/// <see cref="Right"/> and <see cref="Ahead"/> are the ends of the cone's two sides and of
/// its centre line. <see cref="Outside"/> is set when the camera stood off the map.
/// </remarks>
public readonly record struct MinimapCameraShape(Vector2 Apex, Vector2 Left, Vector2 Right, Vector2 Ahead, bool Outside);

/// <summary>A span of the replay during which a minimap layer from a given folder was open.</summary>
public sealed record MinimapLayerSpan(
    string Folder,
    string LayerId,
    float Start,
    float End,
    bool Stays);

/// <summary>A layer standing on the map during a span of the game's own clock.</summary>
/// <remarks>
/// <see cref="Until"/> is null when the layer stays shown to the end.
/// </remarks>
public sealed record MinimapLayerShown(
    string LayerId,
    string Path,
    float From,
    float? Until)
{
    /// <summary>Whether the layer is standing on the game's clock at this second.</summary>
    /// <remarks>
    /// Inclusive at <see cref="From"/>, exclusive at <see cref="Until"/>.
    /// </remarks>
    public bool IsShownAt(float time) => time >= From && (Until is not { } ended || time < ended);
}

/// <summary>A ground position stamped with the time of the event it came from.</summary>
public readonly record struct MapEventMark(float Time, Vector3 Position);
