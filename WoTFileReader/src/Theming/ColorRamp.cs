/*
 * Builds hex colors for scales and measures hex colors for contrast. Sequential and Diverging
 * clamp their position, convert both endpoint colors to OKLab, interpolate L, a and b linearly,
 * and convert back. Lightness reads the OKLab L value, while Luminance and Contrast use the WCAG
 * sRGB formulas. Every input goes through rgb, so all public methods expect six hex digits after
 * any leading '#'.
 */
using System.Globalization;

namespace WoTFileReader.Theming;

/// <summary>
/// Farbabstufungen für Skalen, gemischt im wahrnehmungstreuen OKLab-Raum.
/// </summary>
public static class ColorRamp
{
	/// <summary>Sequenzielle Skala von <paramref name="low"/> bis <paramref name="high"/>.</summary>
	public static string Sequential(double t, string low, string high) => mix(low, high, Math.Clamp(t, 0.0, 1.0));

	/// <summary>Divergente Skala: Negativ und positiv vom neutralen Wert weg.</summary>
	public static string Diverging(double t, string negative, string neutral, string positive)
	{
		t = Math.Clamp(t, -1.0, 1.0);
		// A negative t blends toward negative by its size, so t = -0.5 gives the OKLab midpoint
		// between neutral and negative. A value of t = 0 returns neutral.
		return t < 0 ? mix(neutral, negative, -t) : mix(neutral, positive, t);
	}

	/// <summary>Helligkeit im wahrnehmungstreuen OKLab-Raum, L-Achse von Schwarz 0 bis Weiß 1.</summary>
	public static double Lightness(string hex) => toOklab(hex).L;

	/// <summary>Relative Leuchtdichte nach WCAG: Linearisierung der Kanäle und gewichtete Summe.</summary>
	public static double Luminance(string hex)
	{
		var (r, g, b) = rgb(hex);
		return 0.2126 * linear(r) + 0.7152 * linear(g) + 0.0722 * linear(b);
	}

	/// <summary>WCAG-Kontrastverhältnis zwischen zwei Hex-Farben, symmetrisch von 1 (gleich) bis 21 (Schwarz auf Weiß).</summary>
	public static double Contrast(string a, string b)
	{
		var la = Luminance(a);
		var lb = Luminance(b);
		// The 0.05 offset keeps the ratio finite for black, so black against white gives (1 +
		// 0.05) / (0 + 0.05) = 21. Swapping a and b gives the same result.
		return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
	}

	private static string mix(string from, string to, double t)
	{
		var a = toOklab(from);
		var b = toOklab(to);
		return fromOklab(a.L + (b.L - a.L) * t, a.a + (b.a - a.a) * t, a.b + (b.b - a.b) * t);
	}

	private static (double R, double G, double B) rgb(string hex)
	{
		var h = hex.TrimStart('#');
		// "#ff8000" yields 1.0, 128/255 and 0. Digits past the sixth are ignored, and fewer than
		// six make Substring throw.
		double part(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255.0;
		return (part(0), part(2), part(4));
	}

	private static double linear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

	private static double gamma(double c) => c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;

	private static (double L, double a, double b) toOklab(string hex)
	{
		var (r, g, b) = rgb(hex);
		r = linear(r); g = linear(g); b = linear(b);
		var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
		var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
		var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
		return (
			0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
			1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
			0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
	}

	private static string fromOklab(double L, double a, double b)
	{
		// Mixed colors can fall outside sRGB, so each channel is clamped to 0..1 after gamma
		// encoding. It is then scaled to 0..255 and rounded to two lowercase hex digits.
		double channel(double v) => Math.Clamp(gamma(v), 0, 1) * 255.0;
		var l = Math.Pow(L + 0.3963377774 * a + 0.2158037573 * b, 3);
		var m = Math.Pow(L - 0.1055613458 * a - 0.0638541728 * b, 3);
		var s = Math.Pow(L - 0.0894841775 * a - 1.2914855480 * b, 3);
		var r = channel(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s);
		var g = channel(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s);
		var bl = channel(-0.0041960863 * l - 0.7034186168 * m + 1.7076147010 * s);
		return $"#{(int)Math.Round(r):x2}{(int)Math.Round(g):x2}{(int)Math.Round(bl):x2}";
	}
}
