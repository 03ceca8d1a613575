using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// The skydome image mapping: longitude measured from a start angle, latitude against a
/// compressed horizon position in the image.
/// </summary>
public sealed record SkyImage(PackedTexture Texture)
{
    public const float StartDegrees = 92.5f;
    public const float HorizonV = 0.757f;
    public const float VPerQuarter = 0.821f;

    /// <summary>
    /// Maps a world direction to the image's uv: longitude from the start angle over the full
    /// 360 degrees, latitude against the compressed horizon (clamped to the image).
    /// </summary>
    public static Vector2 Uv(Vector3 direction)
    {
        var normal = Vector3.Normalize(direction);
        // Longitude is measured from +X toward +Z.
        float azimuth = MathF.Atan2(normal.Z, normal.X) * 180f / MathF.PI;
        float elevation = MathF.Asin(Math.Clamp(normal.Y, -1f, 1f)) * 180f / MathF.PI;
        float horizontal = (azimuth - StartDegrees) / 360f;
        return new Vector2(
            horizontal - MathF.Floor(horizontal),
            Math.Clamp(HorizonV - elevation / 90f * VPerQuarter, 0f, 1f));
    }
}
