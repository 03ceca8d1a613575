using System.Globalization;
using System.Numerics;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>
/// A map's battle lighting: sun direction and colour, ambient colour, haze colour and
/// density, and the sky dome's rotation.
/// </summary>
public sealed record MapEnvironment(
    Vector3 SunDirection,
    Vector3 SunColor,
    Vector3 AmbientColor,
    Vector3 HazeColor,
    float HazeDensity,
    Matrix4x4 SkyRotation)
{
    /// <summary>The minimum elevation of the displayed light, in degrees.</summary>
    public const float MinLightElevation = 25f;

    /// <summary>
    /// The sun's direction as used for lighting: a sun below the minimum elevation is raised
    /// onto it, keeping its direction in plan.
    /// </summary>
    public Vector3 LightDirection
    {
        get
        {
            // sin 25° ≈ 0.4226; a unit sun direction with Y below this counts as too low.
            float minSin = MathF.Sin(MinLightElevation * MathF.PI / 180f);
            if (SunDirection.Y >= minSin) return SunDirection;
            var plan = new Vector2(SunDirection.X, SunDirection.Z);
            // A sun straight up or down has no plan direction, so +X is used instead.
            plan = plan.LengthSquared() > 1e-6f ? Vector2.Normalize(plan) : new Vector2(1f, 0f);
            // cos 25° ≈ 0.9063, keeping the result unit length: a sun at (1, 0, 0) becomes (0.906,
            // 0.423, 0).
            float radius = MathF.Sqrt(1f - minSin * minSin);
            return new Vector3(plan.X * radius, minSin, plan.Y * radius);
        }
    }

    /// <summary>
    /// The flat default: unlit tests, maps without a tod.xml, and anything else not parsed
    /// from the scene data.
    /// </summary>
    public static MapEnvironment Default { get; } = new(
        Vector3.Normalize(new Vector3(0.45f, 0.8f, 0.35f)),
        Vector3.One,
        Vector3.One,
        new Vector3(0.62f, 0.7f, 0.78f),
        0.0005f,
        Matrix4x4.Identity);
}

/// <summary>Everything the lighting reads, out of a map's spaces/{map}/environments/{active}/tod.xml.</summary>
public static class MapEnvironmentReader
{
    /// <summary>
    /// The active environment's folder as named by the space's environment configuration
    /// (dots replaced by dashes); null when none is named.
    /// </summary>
    public static string? ActiveFolder(PackedXmlNode environments, string mapName)
    {
        // activeEnvironment takes precedence over environment.
        var active = environments.ChildText("activeEnvironment") ?? environments.ChildText("environment");
        // An active name "a.b" becomes the folder ".../environments/a-b".
        return string.IsNullOrWhiteSpace(active) ? null : $"spaces/{mapName}/environments/{active.Trim().Replace('.', '-')}";
    }

    /// <summary>
    /// Reads the day_night_cycle block: the sun direction from angle and angleZ (deferred
    /// values first, forward ones as the alternative; the default direction unless both are
    /// present), the sunlight colour and the ambient colour, normalised to peak brightness.
    /// Fog colour and density come from the forward Fog block, missing values falling back
    /// to the haze colour and density defaults.
    /// </summary>
    public static MapEnvironment Parse(PackedXmlNode root)
    {
        var defaults = MapEnvironment.Default;
        var cycle = root.Child("day_night_cycle");
        var deferred = cycle?.Child("deferred");
        var forward = cycle?.Child("forward");
        static float? alternative(float? first, float? second) => first ?? second;
        float? angle = alternative(Number(deferred?.Child("angle")?.Value), Number(forward?.Child("angle")?.Value));
        float? angleZ = alternative(Number(deferred?.Child("angleZ")?.Value), Number(forward?.Child("angleZ")?.Value));
        // Only a complete deferred-or-forward pair is used; one angle alone gives the default
        // direction.
        var sunDirection = angle is { } elevation && angleZ is { } azimuth ? SunDirection(elevation, azimuth) : defaults.SunDirection;
        var sunColor = Vector(cycle?.Child("sunLightColor")?.Value) ?? Vector(cycle?.Child("sunLightColorForward")?.Value);
        var ambient = Vector(cycle?.Child("ambientColorForward")?.Value);
        var fog = root.Child("Fog")?.Child("forward");
        var rawFogColor = Vector(fog?.Child("color")?.Value) ?? defaults.HazeColor;
        // Fog colour is clamped to 0..1 per channel, unlike the sun and ambient colours, which are
        // normalised.
        var fogColor = Vector3.Clamp(rawFogColor, Vector3.Zero, Vector3.One);
        // Density is scaled by 0.15 and clamped. The 0.004 default gives 0.0006, and 0.01 gives
        // 0.0015, capped at 0.0009.
        float density = Math.Clamp((Number(fog?.Child("density")?.Value) ?? 0.004f) * 0.15f, 0.0003f, 0.0009f);
        return new MapEnvironment(
            sunDirection,
            Tone(sunColor),
            Tone(ambient),
            fogColor,
            density,
            SkyRotation(root.Child("SkyDome")?.Child("worldMatrixForward")?.Value as float[]));
    }

    public static Vector3 SunDirection(float angle, float angleZ)
    {
        // The clamp keeps the sun between 1° and 90° above the horizon, never below it.
        float elevation = Math.Clamp(angle, 1f, 90f) * MathF.PI / 180f;
        // angleZ 0 maps to 270°, which points the sun toward -Z; angleZ 90 points it toward -X.
        float azimuth = (270f - angleZ) * MathF.PI / 180f;
        return new Vector3(
            MathF.Cos(azimuth) * MathF.Cos(elevation),
            MathF.Sin(elevation),
            MathF.Sin(azimuth) * MathF.Cos(elevation));
    }

    public static Matrix4x4 SkyRotation(float[]? matrix)
    {
        // Only the upper-left 3×3 block is read, row by row; shorter arrays give no rotation.
        if (matrix is not { Length: >= 9 }) return Matrix4x4.Identity;
        var rotation = new Matrix4x4(
            matrix[0], matrix[1], matrix[2], 0,
            matrix[3], matrix[4], matrix[5], 0,
            matrix[6], matrix[7], matrix[8], 0,
            0, 0, 0, 1);
        // Only a matrix whose |determinant| is within 0.05 of 1 is kept, so scaled matrices fall
        // back to identity; mirrored ones (−1) pass.
        return MathF.Abs(MathF.Abs(rotation.GetDeterminant()) - 1f) < 0.05f ? rotation : Matrix4x4.Identity;
    }

    internal static Vector3 Tone(Vector3? color)
    {
        // A missing colour becomes white.
        if (color is not { } raw) return Vector3.One;
        float peak = MathF.Max(raw.X, MathF.Max(raw.Y, raw.Z));
        // Divides by the brightest channel, so (2, 1, 0.5) becomes (1, 0.5, 0.25). A near-black
        // colour becomes white, and negative channels clamp to 0.
        return peak > 0.01f ? Vector3.Clamp(raw / peak, Vector3.Zero, Vector3.One) : Vector3.One;
    }

    internal static float? Number(object? value)
    {
        switch (value)
        {
            // NaN and infinities count as absent, so callers fall back to their defaults.
            case float f when float.IsFinite(f): return f;
            case long i: return i;
            case int i: return i;
            case string text when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed): return parsed;
            default: return null;
        }
    }

    internal static Vector3? Vector(object? value)
    {
        if (value is float[] floats && floats.Length >= 3) return new Vector3(floats[0], floats[1], floats[2]);
        if (value is string text)
        {
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                return new Vector3(r, g, b);
        }
        return null;
    }

    /// <summary>
    /// The skydome's texture name: the Texture of the first "diffuseMap" property found in a
    /// depth-first search of the visual.
    /// </summary>
    public static string? SkyTexture(PackedXmlNode visual)
    {
        foreach (var node in visual.Children)
        {
            // The first matching property ends the search even if it has no Texture child,
            // returning null.
            if (node.Name == "property" && node.Value?.ToString() == "diffuseMap")
                return node.ChildText("Texture");
            // Children are searched before later siblings, so the first match in document order
            // wins.
            if (SkyTexture(node) is { } found) return found;
        }
        return null;
    }
}
