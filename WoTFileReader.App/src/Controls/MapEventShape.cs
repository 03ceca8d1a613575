using Avalonia;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>
/// A closed diamond around a centre point, with the given half width and half height.
/// </summary>
internal static class MapEventShape
{
    public static Geometry Diamond(Point center, double halfWidth, double halfHeight)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // Points go top, right, bottom, left; closing joins left back to top, so the diamond
            // spans twice each half size.
            context.BeginFigure(new Point(center.X, center.Y - halfHeight), isFilled: true);
            context.LineTo(new Point(center.X + halfWidth, center.Y));
            context.LineTo(new Point(center.X, center.Y + halfHeight));
            context.LineTo(new Point(center.X - halfWidth, center.Y));
            context.EndFigure(isClosed: true);
        }
        return geometry;
    }
}
