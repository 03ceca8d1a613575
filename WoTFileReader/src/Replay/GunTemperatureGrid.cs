/*
 * Turns heat values into colour and opacity for heat map layers. Each value is divided by a scale,
 * clamped to 1 and shaped by a gamma. It is then mapped either onto a two-colour sequential ramp
 * or onto a signed diverging pair. In combined mode the colour stays near the low end and opacity
 * is capped lower.
 */
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

public readonly record struct HeatRgb(byte R, byte G, byte B);

public sealed record HeatTextureLayer(HeatGrid Grid, HeatRgb Low, HeatRgb High);

public static class HeatRamp
{
    public const double CombinedLightening = 0.3;
    public const double CombinedMaxAlpha = 0.8;
    public const double CombinedEventGamma = 1.3;
    public const double Gamma = 0.6;
    public const double Threshold = 0.02;

    /// <summary>
    /// Clamps |value|/scale to 1 before the power, so with gamma 0.6 a value of 25 at scale 100
    /// gives 0.25^0.6 ≈ 0.435.
    /// </summary>
    public static double Scaled(float value, float scale, double gamma)
        => Math.Pow(Math.Min(1, Math.Abs(value) / scale), gamma);

    public static double GammaOf(HeatLayer layer, bool combined)
        => combined && layer != HeatLayer.Presence ? CombinedEventGamma : Gamma;

    public static (double Alpha, HeatRgb Color) Sequential(HeatRgb low, HeatRgb high, double t, bool combined)
    {
        t = Math.Clamp(t, 0, 1);
        var c = combined ? t * CombinedLightening : t;
        var rgb = new HeatRgb(
            (byte)(low.R + (high.R - low.R) * c),
            (byte)(low.G + (high.G - low.G) * c),
            (byte)(low.B + (high.B - low.B) * c));
        // Alpha rises at 1.6 times t, so it hits its 0.95 cap at t ≈ 0.59 (0.8 cap at t = 0.5 when
        // combined), while combined colours move only 30% toward High.
        return (Math.Min(combined ? CombinedMaxAlpha : 0.95, 1.6 * t), rgb);
    }

    public static (double Alpha, HeatRgb Color) Diverging(double t)
        => (Math.Min(0.92, 1.5 * Math.Abs(t)), t >= 0 ? First : Second);

    public static readonly HeatRgb First = new(90, 180, 255);
    public static readonly HeatRgb Second = new(255, 138, 61);
}
