using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>Eigene Eintragungen auf dem Minimap-Hintergrund.</summary>
public sealed class MapSketch
{
    /// <summary>Trefferweite in Bildschirmpixeln – unabhängig davon, wie gestreckt die Karte gerade ist.</summary>
    public const double HitPixels = 8;

    /// <summary>
    /// Each entry is the whole Items array as it was before one change, and Undo restores it in one
    /// piece.
    /// </summary>
    private readonly Stack<SketchItem[]> undo = new();
    public SketchItem[] Items { get; private set; } = [];

    public event Action? Changed;

    public bool CanUndo => undo.Count > 0;

    public void Set(SketchItem[] items)
    {
        undo.Push(Items);
        Items = items;
        Changed?.Invoke();
    }

    public void Add(SketchItem item) => Set([.. Items, item]);

    /// <summary>Stand zu Beginn einer Bewegung – so ist ihr Ausgangspunkt für die Rücknahme erhalten.</summary>
    private SketchItem[]? dragStart;
    /// <summary>
    /// Update pushes nothing, so a whole drag undoes in a single step back to the array saved here.
    /// </summary>
    public void Begin() => dragStart = Items;
    public void Update(SketchItem[] items)
    {
        Items = items;
        Changed?.Invoke();
    }
    public void End()
    {
        // Compares array instances: a drag with no Update, or an erase that hit nothing, leaves no
        // undo step.
        if (dragStart != null && dragStart != Items)
            undo.Push(dragStart);
        dragStart = null;
    }

    /// <summary>Merkt sich die gemessene Layoutgröße eines Textes.</summary>
    public void Measured(int index, double width, double height)
    {
        var items = Items;
        if (index < items.Length && items[index] is SketchText text
            && (text.Width != width || text.Height != height))
        {
            items[index] = text with { Width = width, Height = height };
        }
    }

    public void Clear()
    {
        // Clearing an empty sketch records no undo step.
        if (Items.Length > 0)
            Set([]);
    }

    public void Undo()
    {
        if (undo.TryPop(out var previous))
        {
            Items = previous;
            Changed?.Invoke();
        }
    }

    /// <summary>Das oberste Zeichenelement unter dem Zeiger – zuletzt erzeugte liegt obenauf.</summary>
    public int HitAt(Vector2 point, double scale)
    {
        // Scans from the end so the item added last wins. Returns -1 when nothing is within
        // HitPixels.
        for (var i = Items.Length - 1; i >= 0; i--)
            if (Items[i].DistanceTo(point, scale) <= HitPixels)
                return i;
        return -1;
    }

    /// <summary>Entfernt alle Elemente, die der Radiergummi über <c>[from, to]</c> berührt.</summary>
    public static SketchItem[] Erase(SketchItem[] items, Vector2 from, Vector2 to, double scale)
    {
        // Tests a point every half hit width along the stroke so no item slips between two test
        // points. For example, a length of 20 at scale 1 gives ceil(20 / 4) = 5 intervals and 6
        // points, and a zero-length stroke still tests both ends.
        var samples = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(from, to) * scale / (HitPixels / 2)));
        var kept = items.Where(item =>
        {
            for (var i = 0; i <= samples; i++)
                if (item.DistanceTo(Vector2.Lerp(from, to, (float)i / samples), scale) <= HitPixels)
                    return false;
            return true;
        }).ToArray();
        // Returns the input instance when nothing was hit, so End sees no change.
        return kept.Length == items.Length ? items : kept;
    }

    /// <summary>Länge einer Strecke in Metern – die Karte ist nichtproportional gestreckt.</summary>
    public static double Meters(MapView map, Vector2 a, Vector2 b) =>
        ((b - a) * new Vector2((float)(map.Max.X - map.Min.X), (float)(map.Max.Y - map.Min.Y))).Length();

    /// <summary>Möglichst viele Ecken einsparen: Punkte, die auf dem Bildschirm
    /// weniger als <paramref name="minPixels"/> hinter dem vorigen liegen, entfallen.</summary>
    public static IReadOnlyList<Vector2> Thin(IReadOnlyList<Vector2> points, double scale, double minPixels = 2)
    {
        // The first and last points are always kept. Distance is measured to the last kept point,
        // not to the previous input point.
        if (points.Count <= 2)
            return points.ToArray();
        var kept = new List<Vector2> { points[0] };
        for (var i = 1; i < points.Count - 1; i++)
        {
            if (Vector2.Distance(points[i], kept[^1]) * scale >= minPixels)
                kept.Add(points[i]);
        }
        kept.Add(points[^1]);
        return kept;
    }

    /// <summary>Kürzester Abstand eines Punktes zu einer Strecke, in Kartenkoordinaten.</summary>
    public static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var d = b - a;
        // When a equals b, t is 0 and the result is the distance to a, which avoids a division by
        // zero.
        var t = d.LengthSquared() > 0 ? Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0f, 1f) : 0f;
        return Vector2.Distance(p, a + d * t);
    }
}
