/*
 * Draws the map symbol for a vehicle class at a point, scaled from one size value. Draw picks the
 * shape by exact class string: light, medium and heavy tanks share the diamond, medium and heavy
 * adding one or two stripes; AT-SPG gets a downward triangle, SPG a square, any other string a
 * circle. Fill and outline come from the caller, while the stripes use their own dark pen whose
 * alpha follows opacity. Diamond is public so other drawing code can reuse the shape.
 */
using Avalonia;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Per-class vehicle symbols shared by the minimap and the position chart.
/// Hulls render downward (south) – callers rotate into vehicle space.
/// </summary>
public static class VehicleSymbol
{
    // Uniform size factors keep the differing silhouettes visually even.
    private const double DiamondScale = 1.15;
    private const double TriangleScale = 0.95;
    /// <summary>
    /// Square half-side as a fraction of size; the circle below uses the same fraction as its
    /// radius.
    /// </summary>
    private const double SquareScale = 0.6;
    private const double CircleScale = 0.8;

    /// <summary>Class stripes (medium one, heavy two) are drawn against the fill.</summary>
    public static void Draw(DrawingContext context, Point p, string vehicleClass,
        IBrush fill, IPen outline, double size, double opacity = 1.0)
    {
        switch (vehicleClass)
        {
            case "lightTank":
                context.DrawGeometry(fill, outline, Diamond(p, size * DiamondScale));
                break;
            case "mediumTank":
                context.DrawGeometry(fill, outline, Diamond(p, size * DiamondScale));
                drawStripes(context, p, size * DiamondScale, 1, opacity);
                break;
            case "heavyTank":
                context.DrawGeometry(fill, outline, Diamond(p, size * DiamondScale));
                drawStripes(context, p, size * DiamondScale, 2, opacity);
                break;
            case "AT-SPG":
                context.DrawGeometry(fill, outline, triangleDown(p, size * TriangleScale));
                break;
            case "SPG":
                double rSquare = size * SquareScale;
                context.DrawGeometry(fill, outline, new RectangleGeometry(
                    new Rect(p.X - rSquare, p.Y - rSquare, 2 * rSquare, 2 * rSquare)));
                break;
            default:
                double rCircle = size * CircleScale;
                context.DrawGeometry(fill, outline, new EllipseGeometry(
                    new Rect(p.X - rCircle, p.Y - rCircle, 2 * rCircle, 2 * rCircle)));
                break;
        }
    }

    private static void drawStripes(DrawingContext context, Point p, double r, int count, double opacity)
    {
        // Opacity reaches only the stripes; fill and outline are used as passed. Stripe thickness
        // is 22% of the diamond's half-diagonal.
        var stripe = new Pen(new SolidColorBrush(Colors.Black, 0.8 * opacity), r * 0.22);
        // Across the hull/flank axis (rotates with the symbol).
        var left = new Point(p.X - r, p.Y);
        var top = new Point(p.X, p.Y - r);
        var right = new Point(p.X + r, p.Y);
        var bottom = new Point(p.X, p.Y + r);
        // Stripes run parallel to the upper-left edge, at evenly spaced fractions t = i / (count +
        // 1): one stripe at t 0.5 crosses the centre, from (x − r/2, y + r/2) to (x + r/2, y −
        // r/2); two stripes sit at t 1/3 and 2/3.
        for (int i = 1; i <= count; i++)
        {
            double t = (double)i / (count + 1);
            context.DrawLine(stripe, lerp(left, bottom, t), lerp(top, right, t));
        }
    }

    private static Point lerp(Point a, Point b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// r is the half-diagonal: vertices at top, right, bottom and left of p, closed and fillable.
    /// </summary>
    public static Geometry Diamond(Point p, double r)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(p.X, p.Y - r), true);
            ctx.LineTo(new Point(p.X + r, p.Y), true);
            ctx.LineTo(new Point(p.X, p.Y + r), true);
            ctx.LineTo(new Point(p.X - r, p.Y), true);
            ctx.EndFigure(true);
        }
        return g;
    }

    private static Geometry triangleDown(Point p, double r)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // Flat edge 2r wide at 0.7r above p, apex r below it, so the triangle points down
            // (south) like the other hull symbols.
            ctx.BeginFigure(new Point(p.X - r, p.Y - r * 0.7), true);
            ctx.LineTo(new Point(p.X + r, p.Y - r * 0.7), true);
            ctx.LineTo(new Point(p.X, p.Y + r), true);
            ctx.EndFigure(true);
        }
        return g;
    }
}
