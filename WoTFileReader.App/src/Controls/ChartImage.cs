using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;

namespace WoTFileReader.App.Controls;

// Rendert einen beliebigen Stats-Chart als kleines Bild: Panel mit Titel/Legende, im
// Hell-/Dunkelmodus des Panels. Der Chart wird direkt über RenderWithoutHover gezeichnet,
// so bleibt die Hover-Überlagerung (Crosshair/Tooltip) außen vor.
//
// Die Skalierung kommt allein aus der Render-Skalierung des Fensters, in dem das Panel steht.
public static class ChartImage
{
    // Zugunsten eines engeren Zuschnitts um den Chart-Rand herum
    private const double PadX = 16, PadY = 12, HeaderGap = 10;

    /// <summary>
    /// Rendert Kopfzeile und Chart eines Panels ohne Panel-Rand auf den Hintergrund des Panels;
    /// liefert null, wenn kein Panel mit Kopfzeile und sichtbarem Chart gefunden wird.
    /// </summary>
    public static RenderTargetBitmap Render(Visual inside)
    {
        // The search includes inside itself and climbs Border by Border until one has the "panel"
        // class; with none found there is nothing to export.
        var panel = inside.FindAncestorOfType<Border>(true);
        while (panel is not null && !panel.Classes.Contains("panel"))
            panel = panel.FindAncestorOfType<Border>();
        if (panel is null) return null;

        var header = panel.GetVisualDescendants().OfType<StackPanel>()
            .FirstOrDefault(s => s.Classes.Contains("chartHeader"));
        var chart  = panel.GetVisualDescendants().OfType<StatChart>().FirstOrDefault(c => c.IsEffectivelyVisible);
        if (header is null || chart is null || chart.Bounds.Width < 1 || chart.Bounds.Height < 1) return null;

        // 1 Layouteinheit = 1/96 Zoll; mit der Render-Skalierung des Fensters erhalten die
        // Bitmaps die Pixeldichte der Anzeige.
        double sceneScaling = TopLevel.GetTopLevel(panel)?.RenderScaling ?? 1d;
        // Bitmap DPI follows the window scaling, e.g. scaling 1.5 gives 144 DPI, so one layout
        // unit stays one device pixel times the scaling.
        var dpi = new Vector(96 * sceneScaling, 96 * sceneScaling);

        var chartIn = chart.TranslatePoint(default, panel) ?? new Point(PadX, PadY);
        double w = panel.Bounds.Width;
        // The chart keeps its horizontal place but moves up to sit right below the header plus
        // gap, whatever its vertical offset in the panel.
        double itemX = chartIn.X, itemY = PadY + header.Bounds.Height + HeaderGap;
        // At least the panel width, wider only if the chart plus right padding reaches past it.
        double bmpW = Math.Max(w, itemX + chart.Bounds.Width  + PadX);
        double bmpH = itemY + chart.Bounds.Height + PadY;

        // Pixel sizes use the same scaling, e.g. 300×200 layout units at 1.5 become 450×300
        // pixels.
        var bmp = new RenderTargetBitmap(pixels(new Size(bmpW, bmpH), sceneScaling), dpi);
        var src = new RenderTargetBitmap(pixels(panel.Bounds.Size, sceneScaling), dpi);
        try
        {
            // Die Export-Zeile des Panels soll nicht im Bild erscheinen
            var copyBar = panel.GetVisualDescendants().OfType<StackPanel>()
                               .FirstOrDefault(s => s.Classes.Contains("chartExport"));

            double saved = copyBar?.Opacity ?? 1;
            try
            {
                if (copyBar is not null) copyBar.Opacity = 0;   // Ausgeblendet, aber weiter gemessen:
                src.Render(panel);                               // das Layout des Panels bleibt
            }                                                    // unverändert.
            finally
            {
                if (copyBar is not null) copyBar.Opacity = saved;   // Aufräumen
            }

            // Kopfzeile und Chart an ihren Plätzen, verschoben auf den Zuschnitt
            var headerIn = header.TranslatePoint(default, panel) ?? new Point(PadX, PadY);
            var srcRect = new Rect(headerIn, header.Bounds.Size);

            using var dc = bmp.CreateDrawingContext();
            dc.FillRectangle(panel.Background ?? Brushes.Black, new Rect(0, 0, bmpW, bmpH));

            // The source rectangle is in src pixels and is therefore scaled; the target stays in
            // layout units because bmp already carries the scaled DPI.
            dc.DrawImage(src,
                new Rect(srcRect.X * sceneScaling, srcRect.Y * sceneScaling, srcRect.Width * sceneScaling, srcRect.Height * sceneScaling),
                new Rect(PadX, PadY, srcRect.Width, srcRect.Height));

            // Clipped to the chart's own size so nothing it draws spills into the padding.
            using (dc.PushTransform(Matrix.CreateTranslation(itemX, itemY)))
            using (dc.PushClip(new Rect(chart.Bounds.Size)))
                chart.RenderWithoutHover(dc);
        }
        finally { src?.Dispose(); }

        // The caller owns the returned bitmap and has to dispose it.
        return bmp;
    }

    // Pixelgröße aufgerundet, mindestens 1×1.
    private static PixelSize pixels(Size size, double scaling)
        => new(Math.Max(1, (int)Math.Ceiling(size.Width * scaling)),
               Math.Max(1, (int)Math.Ceiling(size.Height * scaling)));
}
