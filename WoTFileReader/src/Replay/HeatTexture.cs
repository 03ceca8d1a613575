using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// Heat layers, or the difference between two heat grids, rasterized into one RGBA texture over the map,
/// one pixel per 10 m cell. Smooth records whether the grid was prepared for smooth display.
/// </summary>
public sealed record HeatTexture(int Width, int Height, byte[] Pixels, float MinX, float MinZ,
	float SizeX, float SizeZ, bool Smooth) {

	/// <summary>World X/Z to 0..1 over the texture.</summary>
	public Vector2 ToUv(float x, float z) => new((x - MinX) / SizeX, (z - MinZ) / SizeZ);

	/// <summary>The paint under that point, RGBA. Null off the texture.</summary>
	public (byte R, byte G, byte B, byte A)? PixelAt(float x, float z) {
		var uv = ToUv(x, z);
		if (uv.X < 0 || uv.Y < 0 || uv.X >= 1 || uv.Y >= 1) return null;
		// Row-major, four bytes per pixel. Because uv stays below 1, row and column stay inside
		// the texture. For example, with Width 100 and Height 80, uv (0.5, 0.25) gives row 20 and
		// column 50, so offset (20 * 100 + 50) * 4 = 8200.
		var offset = ((int)(uv.Y * Height) * Width + (int)(uv.X * Width)) * 4;
		return (Pixels[offset], Pixels[offset + 1], Pixels[offset + 2], Pixels[offset + 3]);
	}

	/// <summary>The 10 m cell holding that point.</summary>
	public static (int X, int Z) CellAt(float x, float z) =>
		((int)MathF.Floor(x / 10f), (int)MathF.Floor(z / 10f));

	/// <summary>
	/// The first layer's grid fixes the size and placement. Layers paint in list order, later over
	/// earlier. Null when no layer paints.
	/// </summary>
	public static HeatTexture? Build(IReadOnlyList<HeatTextureLayer> layers, HeatDisplay display) {
		if (layers.Count == 0) return null;
		var grid = layers[0].Grid;
		var canvas = new float[grid.Columns * grid.Rows * 4];
		// With several layers, each takes the combined gamma and ramp.
		var combined = layers.Count > 1;
		var painted = false;
		foreach (var layer in layers) {
			var values = layer.Grid.Prepared(display, 0);
			var scale = HeatGrid.ScaleMax(values, 0.99);
			// A layer with no heat is skipped, as is one whose cell count differs from the first
			// grid.
			if (scale <= 0 || values.Length * 4 != canvas.Length) continue;
			painted = true;
			var gamma = HeatRamp.GammaOf(layer.Grid.Layer, combined);
			paint(canvas, values, scale, gamma, (_, scaled) => HeatRamp.Sequential(layer.Low, layer.High, scaled, combined));
		}
		return painted ? finish(grid, canvas, display) : null;
	}

	/// <summary>
	/// Paints the signed difference, with negative cells on the negative side of the diverging
	/// ramp. Null when the grids do not differ.
	/// </summary>
	public static HeatTexture? Build(HeatComparison comparison, HeatDisplay display) {
		var difference = comparison.Difference(display);
		var scale = HeatComparison.ScaleMax(difference);
		if (scale <= 0) return null;
		var grid = comparison.First;
		var canvas = new float[grid.Columns * grid.Rows * 4];
		paint(canvas, difference, scale, HeatRamp.Gamma,
			(value, scaled) => HeatRamp.Diverging(value < 0 ? -scaled : scaled));
		return finish(grid, canvas, display);
	}

	private static void paint(float[] canvas, float[] values, float scale, double gamma,
			Func<float, double, (double Alpha, HeatRgb Color)> colorOf) {
		for (var i = 0; i < values.Length; i++) {
			var scaled = HeatRamp.Scaled(values[i], scale, gamma);
			// Cells under 2% of the scale are left as they are, so faint values do not tint the
			// whole map.
			if (scaled < HeatRamp.Threshold) continue;
			var (shown, color) = colorOf(values[i], scaled);
			// The ramp's shown value is this layer's opacity, and the colour beneath keeps the
			// rest. At alpha 0.25, a channel becomes 0.25 * new + 0.75 * old.
			var alpha = (float)shown;
			var keep = 1 - alpha;
			var offset = i * 4;
			canvas[offset] = color.R / 255f * alpha + canvas[offset] * keep;
			canvas[offset + 1] = color.G / 255f * alpha + canvas[offset + 1] * keep;
			canvas[offset + 2] = color.B / 255f * alpha + canvas[offset + 2] * keep;
			canvas[offset + 3] = alpha + canvas[offset + 3] * keep;
		}
	}

	private static HeatTexture finish(HeatGrid grid, float[] canvas, HeatDisplay display) {
		var pixels = new byte[canvas.Length];
		// Canvas channels run 0..1, and the clamp keeps a stray value from wrapping the byte.
		for (var i = 0; i < canvas.Length; i++) pixels[i] = (byte)Math.Clamp(MathF.Round(canvas[i] * 255), 0, 255);
		// Cells are 10 m, so cell -3 starts at -30 m, and 40 columns span 400 m.
		return new HeatTexture(grid.Columns, grid.Rows, pixels,
			grid.MinCellX * 10f, grid.MinCellZ * 10f,
			grid.Columns * 10f, grid.Rows * 10f,
			display == HeatDisplay.Smooth);
	}
}
