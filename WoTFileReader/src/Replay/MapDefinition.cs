using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>A gameplay mode of a map (e.g. "common" or "ctf") with its own footprint and objectives.</summary>
public sealed record MapGameplay(string Id, IReadOnlyList<MapPoint> Points, string MinimapPath,
    Vector2? Min = null, Vector2? Max = null);

/// <summary>A resolved map view: world footprint plus one gameplay's objectives and minimap image.</summary>
public sealed record MapView(string MapName, string GameplayId, Vector2 Min, Vector2 Max,
    string MinimapPath, IReadOnlyList<MapPoint> Points)
{
    /// <summary>World position (X, Z) to normalized minimap coordinates (0..1).</summary>
    public Vector2 ToMinimap(float x, float z) => new(
        (x - Min.X) / (Max.X - Min.X),
        (Max.Y - z) / (Max.Y - Min.Y));

    public Vector2 ToMinimap(Vector3 world) => ToMinimap(world.X, world.Z);

    /// <summary>Share of positions that project outside the minimap (poor-fit detection).</summary>
    public double OutsideShare(IEnumerable<Vector3> positions, float tolerance = 0.01f)
    {
        var total = 0;
        var outside = 0;
        foreach (var p in positions)
        {
            total++;
            var m = ToMinimap(p);
            if (m.X < -tolerance || m.X > 1 + tolerance || m.Y < -tolerance || m.Y > 1 + tolerance)
                outside++;
        }
        // Empty input counts as a perfect fit (0) rather than dividing by zero.
        return total == 0 ? 0 : (double)outside / total;
    }

    /// <summary>Fallback view fitted to the observed world footprint, centered on its data.</summary>
    public static MapView FromPositions(string mapName, string gameplayId, IEnumerable<Vector3> positions)
    {
        // Materialized once because the positions are enumerated four times below.
        var all = positions.ToList();
        // No data gives a fixed 1000-unit square around the origin with no image.
        if (all.Count == 0)
            return new MapView(mapName, gameplayId, new Vector2(-500), new Vector2(500), "", Array.Empty<MapPoint>());

        var min = new Vector2(all.Min(p => p.X), all.Min(p => p.Z));
        var max = new Vector2(all.Max(p => p.X), all.Max(p => p.Z));
        var center = (min + max) / 2;
        // Square view around the data: longest span, plus 5% and 10 units. For X 0..400 and Z
        // 0..200 the center is (200, 100) and half is 200 * 1.05 + 10 = 220, giving a min of (-20,
        // -120) and a max of (420, 320).
        var half = Math.Max(max.X - min.X, max.Y - min.Y) / 2 * 1.05f + 10;
        return new MapView(mapName, gameplayId, center - new Vector2(half), center + new Vector2(half), "",
            Array.Empty<MapPoint>());
    }
}

/// <summary>
/// A map: shared world footprint and minimap image plus per-mode gameplay variants
/// that share it.
/// </summary>
public sealed record MapDefinition(string Name, Vector2 Min, Vector2 Max, string MinimapPath,
    IReadOnlyDictionary<string, MapGameplay> Gameplays,
    IReadOnlyDictionary<string, string>? MinimapLayers = null)
{
    public Vector2 ToMinimap(float x, float z) => new(
        (x - Min.X) / (Max.X - Min.X),
        (Max.Y - z) / (Max.Y - Min.Y));

    public Vector2 ToMinimap(Vector3 world) => ToMinimap(world.X, world.Z);

    /// <summary>A gameplay mode's variant, or null when unknown.</summary>
    public MapGameplay? Gameplay(string? id) =>
        id != null && Gameplays.TryGetValue(id, out var g) ? g : null;

    /// <summary>The resolved view for a gameplay (falls back to the map's own image and objectives).</summary>
    public MapView View(string? gameplayId)
    {
        var g = Gameplay(gameplayId);
        // Each gameplay bound overrides the map's on its own. An unknown or null id still yields a
        // view, using the map's footprint and image with no objectives.
        return new MapView(Name, gameplayId!, g?.Min ?? Min, g?.Max ?? Max,
            g?.MinimapPath ?? MinimapPath, g?.Points ?? Array.Empty<MapPoint>());
    }
}
