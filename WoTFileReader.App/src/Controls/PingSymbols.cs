/*
 * Draws each map ping as a translucent dark disc ringed in the ping's colour, with a glyph for its
 * kind inside. Draw derives stroke widths from the radius, then switches on the PingSymbol to draw
 * the glyph in a local unit space; any value without a case gets a plain dot. Brushes and pens
 * come from two static dictionaries shared by every call, so repeated frames reuse the same
 * immutable objects. Brush and Pen give other drawing code the same caches.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

/// <summary>Draws the ping symbols: each one on a dark disc ringed in its colour.</summary>
public static class PingSymbols
{
    /// <summary>The dark backdrop disc that keeps a symbol legible over the terrain.</summary>
    private static readonly IBrush Back = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Colors.Black, 0.62);
    /// <summary>
    /// Keys compare thickness by exact double value, so every distinct radius-derived thickness
    /// adds its own entry.
    /// </summary>
    private static readonly Dictionary<(Color, double), IPen> pens = new();
    private static readonly Dictionary<Color, IBrush> brushes = new();

    public static IBrush Brush(Color color)
    {
        // The first request for a colour creates and stores the brush; later requests return that
        // same instance.
        if (!brushes.TryGetValue(color, out var brush))
            brushes[color] = brush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color);
        return brush;
    }

    public static IPen Pen(Color color, double thickness) => pen(color, thickness);

    private static IPen pen(Color color, double thickness)
    {
        // Caps and joins are round, so the short glyph strokes end and meet smoothly.
        if (!pens.TryGetValue((color, thickness), out var result))
            pens[(color, thickness)] = result = new Avalonia.Media.Immutable.ImmutablePen(
                new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color), thickness,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        return result;
    }

    public static void Draw(DrawingContext context, Point at, PingSymbol symbol, Color color, double radius)
    {
        // Glyph strokes are 17% of the radius with a 1.4 px floor: radius 10 gives 1.7, while
        // radius 6 gives 1.02 and is raised to 1.4.
        var line = pen(color, Math.Max(1.4, radius * 0.17));
        // The ring is slightly thinner than the glyph strokes, at 14% of the radius with a 1.2 px
        // floor.
        context.DrawEllipse(Back, pen(color, Math.Max(1.2, radius * 0.14)), at, radius, radius);
        // Glyph coordinates are scaled to 55% of the radius, so a unit offset stays inside the
        // ring.
        double r = radius * 0.55;
        // Maps unit coordinates to screen points, with y pointing down; at radius 10, r is 5.5, so
        // p(0, -0.85) lies about 4.7 px above the centre.
        Point p(double x, double y) => new(at.X + x * r, at.Y + y * r);
        switch (symbol)
        {
            case PingSymbol.Generic: // a plain needle with a round base
                context.DrawLine(line, p(0, -0.85), p(0, 0.3));
                context.DrawEllipse(Brush(color), null, p(0, 0.8), r * 0.16, r * 0.16);
                break;
            case PingSymbol.Attack: // two needles side by side
                // Each needle copies the Generic shape, shifted left and right by 0.35 units.
                foreach (double x in new[] { -0.35, 0.35 })
                {
                    context.DrawLine(line, p(x, -0.85), p(x, 0.3));
                    context.DrawEllipse(Brush(color), null, p(x, 0.8), r * 0.15, r * 0.15);
                }
                break;
            case PingSymbol.Attention: // crosshair
                context.DrawEllipse(null, line, at, r * 0.6, r * 0.6);
                context.DrawLine(line, p(0, -1), p(0, -0.35)); context.DrawLine(line, p(0, 1), p(0, 0.35));
                context.DrawLine(line, p(-1, 0), p(-0.35, 0)); context.DrawLine(line, p(1, 0), p(0.35, 0));
                break;
            case PingSymbol.Support: // a shield
                context.DrawGeometry(null, line, polygon(p(0, -0.95), p(0.8, -0.6), p(0.7, 0.3), p(0, 0.95), p(-0.7, 0.3), p(-0.8, -0.6)));
                break;
            case PingSymbol.Artillery: // a ring with two hands
                context.DrawEllipse(null, line, at, r * 0.85, r * 0.85);
                context.DrawLine(line, at, p(0, -0.6));
                context.DrawLine(line, at, p(0.45, 0.2));
                break;
            case PingSymbol.Going: // destination cross
                context.DrawLine(line, p(0, -0.8), p(0, 0.8));
                context.DrawLine(line, p(-0.8, 0), p(0.8, 0));
                break;
            case PingSymbol.Thanks: // a check mark
                context.DrawLine(line, p(-0.7, 0.05), p(-0.2, 0.6));
                context.DrawLine(line, p(-0.2, 0.6), p(0.75, -0.55));
                break;
            case PingSymbol.TurnBack: // arrow pointing up
                context.DrawLine(line, p(0, 0.85), p(0, -0.8));
                context.DrawLine(line, p(-0.55, -0.25), p(0, -0.8));
                context.DrawLine(line, p(0.55, -0.25), p(0, -0.8));
                break;
            case PingSymbol.Help: // a ring with a dot
                context.DrawEllipse(null, line, at, r * 0.85, r * 0.85);
                context.DrawEllipse(Brush(color), null, at, r * 0.25, r * 0.25);
                break;
            case PingSymbol.Defend: // a flag on a mast
                context.DrawLine(line, p(-0.45, 0.9), p(-0.45, -0.85));
                context.DrawGeometry(Brush(color), null, polygon(p(-0.45, -0.85), p(0.7, -0.5), p(-0.45, -0.1)));
                break;
            // Any symbol without its own case falls back to a filled dot.
            default: // a bare dot
                context.DrawEllipse(Brush(color), null, at, r * 0.35, r * 0.35);
                break;
        }
    }

    /// <summary>
    /// Builds a filled, closed outline through the points in order; it needs at least one point,
    /// because the first one starts the figure.
    /// </summary>
    private static StreamGeometry polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(points[0], true);
            foreach (var point in points.Skip(1)) ctx.LineTo(point);
            ctx.EndFigure(true);
            return geometry;
        }
    }
}
