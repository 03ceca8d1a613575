/*
 * Draws one statistics chart for a list of StatPoint groups as an Avalonia control, in one of
 * several kinds: bars, columns, lines, pie, radar, scatter or a colored grid. Render clears the
 * hit lists, picks a render method by Kind, and draws the hover tooltip last. Each render method
 * fills hitAreas with one test per group and partHits with one rectangle per single series value.
 * Pointer handlers then read these lists until the next render, so hover and click always use the
 * geometry of the last drawn frame. The styled properties control layout, colors, value mode and
 * reference lines, and most of them trigger a redraw or a new measure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Statistics;
using WoTFileReader.Localization;
using WoTFileReader.Theming;

using Point = Avalonia.Point;
using Rect = Avalonia.Rect;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Zeichenfläche der Statistikdiagramme: Balken, Säulen, Linien, Kreis, Netz, Streuung und Raster.
/// </summary>
public class StatChart : Control
{
    /// <summary>
    /// List of groups to draw. Each point carries its own value and, with several series,
    /// per-series parts. A null or empty list draws the empty-state text.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<StatPoint>?> PointsProperty =
        AvaloniaProperty.Register<StatChart, IReadOnlyList<StatPoint>?>(nameof(Points));
    /// <summary>
    /// Selects the render method in Render. Every kind not handled explicitly falls through to the
    /// column drawing.
    /// </summary>
    public static readonly StyledProperty<ChartKind> KindProperty =
        AvaloniaProperty.Register<StatChart, ChartKind>(nameof(Kind));

    /// <summary>Kennzahl, nach der Werte formatiert werden.</summary>
    public static readonly StyledProperty<StatMetric> MetricProperty =
        AvaloniaProperty.Register<StatChart, StatMetric>(nameof(Metric));
    /// <summary>
    /// Fill for single-series bars, columns, lines and scatter bubbles. It is also the fallback
    /// series color when SeriesBrushes is missing or too short.
    /// </summary>
    public static readonly StyledProperty<IBrush> BarBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(BarBrush), Brushes.Orange);
    /// <summary>
    /// Used only in single-series charts, for values below the baseline (0, or 100 in index mode).
    /// </summary>
    public static readonly StyledProperty<IBrush> NegativeBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(NegativeBrush), Brushes.IndianRed);
    /// <summary>
    /// Main text color, also used for whiskers, hover outlines and the overall reference line.
    /// </summary>
    public static readonly StyledProperty<IBrush> TextBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(TextBrush), Brushes.White);

    /// <summary>
    /// Color for axis numbers, titles, empty-state messages and secondary tooltip lines.
    /// </summary>
    public static readonly StyledProperty<IBrush> MutedBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(MutedBrush), Brushes.Gray);
    /// <summary>
    /// Color for grid lines, tooltip borders and the frame around empty grid cells.
    /// </summary>
    public static readonly StyledProperty<IBrush> GridBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(GridBrush), Brushes.DimGray);

    /// <summary>Hintergrund der Datenwolken, muss zur Kartenfläche passen.</summary>
    public static readonly StyledProperty<IBrush> TipBackgroundProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(TipBackground), Brushes.Black);

    /// <summary>Farbe der Flächen hinter Beschriftungen und der Ränder um Punkte, Stücke und Felder.</summary>
    public static readonly StyledProperty<IBrush> SurfaceBrushProperty =
        AvaloniaProperty.Register<StatChart, IBrush>(nameof(SurfaceBrush), Brushes.Black);

    /// <summary>
    /// Mindestobergrenze der Wertachse, NaN für keine.
    /// </summary>
    public static readonly StyledProperty<double> ScaleMaxProperty =
        AvaloniaProperty.Register<StatChart, double>(nameof(ScaleMax), double.NaN);

    /// <summary>Namen der Datenreihen gleich lang wie <see cref="StatPoint.Parts"/>.</summary>
    public static readonly StyledProperty<IReadOnlyList<string>?> SeriesProperty =
        AvaloniaProperty.Register<StatChart, IReadOnlyList<string>?>(nameof(Series));

    /// <summary>
    /// Single, Grouped or Stacked. It only takes effect together with a non-empty Series and at
    /// least one point with parts; see isMulti.
    /// </summary>
    public static readonly StyledProperty<SeriesLayout> LayoutProperty =
        AvaloniaProperty.Register<StatChart, SeriesLayout>(nameof(Layout));
    /// <summary>Reihenfarbe je Datenreihe, gleich lang wie <see cref="Series"/>.</summary>
    public static readonly StyledProperty<IReadOnlyList<IBrush>?> SeriesBrushesProperty =
        AvaloniaProperty.Register<StatChart, IReadOnlyList<IBrush>?>(nameof(SeriesBrushes));
    /// <summary>
    /// Value mode: Absolute, Deviation or Index. It moves the baseline, changes number formatting
    /// and makes the overall reference line sit on the baseline.
    /// </summary>
    public static readonly StyledProperty<ValueMode> ValuesProperty =
        AvaloniaProperty.Register<StatChart, ValueMode>(nameof(Values));

    /// <summary>Schnitt als Bezugslinie.</summary>
    public static readonly StyledProperty<double> OverallProperty =
        AvaloniaProperty.Register<StatChart, double>(nameof(Overall), double.NaN);

    /// <summary>Zweiter Schnitt, gezeichnet in der Farbe der zweiten Datenreihe.</summary>
    public static readonly StyledProperty<double> CompareOverallProperty =
        AvaloniaProperty.Register<StatChart, double>(nameof(CompareOverall), double.NaN);

    /// <summary>
    /// Beschriftung der Wertachse, oben links über dem Diagramm.
    /// </summary>
    public static readonly StyledProperty<string?> AxisTitleProperty =
        AvaloniaProperty.Register<StatChart, string?>(nameof(AxisTitle));

    /// <summary>
    /// Kennzahl und Beschriftung der senkrechten Achse eines Streudiagramms.
    /// </summary>
    public static readonly StyledProperty<StatMetric> MetricYProperty =
        AvaloniaProperty.Register<StatChart, StatMetric>(nameof(MetricY));
    /// <summary>
    /// Overall value on the vertical scatter axis. In absolute mode a dashed horizontal line is
    /// drawn there and the value is kept inside the Y range.
    /// </summary>
    public static readonly StyledProperty<double> OverallYProperty =
        AvaloniaProperty.Register<StatChart, double>(nameof(OverallY), double.NaN);
    /// <summary>
    /// Drawn at the top left of the scatter chart and used as the Y label in the scatter tooltip.
    /// </summary>
    public static readonly StyledProperty<string?> AxisTitleYProperty =
        AvaloniaProperty.Register<StatChart, string?>(nameof(AxisTitleY));

    /// <summary>
    /// Hit tests in drawing order, each a predicate on the pointer position plus the group index.
    /// Lookups take the first match, so whatever is added first wins where areas overlap.
    /// </summary>
    private readonly List<(Func<Point, bool> Area, int Index)> hitAreas = new();
    /// <summary>
    /// Points that hover and click indices refer to. It is usually Points, but the pie replaces it
    /// with its folded slice list.
    /// </summary>
    private IReadOnlyList<StatPoint> tipPoints = Array.Empty<StatPoint>();
    /// <summary>
    /// Index into tipPoints of the group under the pointer, or -1 when there is none.
    /// </summary>
    private int hovered = -1;
    /// <summary>
    /// Last pointer position. Tooltips are placed next to it and grid cells are tested against it.
    /// </summary>
    private Point pointer;
    /// <summary>
    /// Position at left-button press, compared with the release position to tell a click from a
    /// drag.
    /// </summary>
    private Point pressedAt;

    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Layout in device-independent units: the default row height for bars, grid and legend, the
    /// default font size, the general padding, and the column chart height used when the available
    /// height is unbounded.
    /// </summary>
    private const double RowHeight = 26, FontSize = 12, Pad = 8, ColumnChartHeight = 460;

    /// <summary>Raum für die Beschriftung der Wertachse.</summary>
    private const double TitleSpace = 16;

    /// <summary>Ab 15 % Intervallbreite am Wertebereich verblasst ein Wert, ab 35 % bis auf <see cref="PaleOpacity"/>.</summary>
    private const double PaleFrom = 0.15, PaleTo = 0.35;
    /// <summary>
    /// Lowest opacity a value fades to when its interval is wide; see opacityOf.
    /// </summary>
    private const double PaleOpacity = 0.4;
    /// <summary>
    /// Dash pattern of 4 units on and 3 off for every overall reference line.
    /// </summary>
    private static readonly DashStyle ReferenceDash = new(new[] { 4d, 3d }, 0);

    /// <summary>Dunkle Schrift auf hellen Rasterfeldern.</summary>
    private static readonly IBrush InkDark = new SolidColorBrush(Color.Parse("#161616"));

    /// <summary>So viele Punkte des Streudiagramms bekommen ihren Namen, die größten zuerst.</summary>
    private const int ScatterLabels = 8;

    public IReadOnlyList<StatPoint>? Points
    {
        get => GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public ChartKind Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public StatMetric Metric
    {
        get => GetValue(MetricProperty);
        set => SetValue(MetricProperty, value);
    }

    public IBrush BarBrush
    {
        get => GetValue(BarBrushProperty);
        set => SetValue(BarBrushProperty, value);
    }

    public IBrush NegativeBrush
    {
        get => GetValue(NegativeBrushProperty);
        set => SetValue(NegativeBrushProperty, value);
    }

    public IBrush TextBrush
    {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public IBrush MutedBrush
    {
        get => GetValue(MutedBrushProperty);
        set => SetValue(MutedBrushProperty, value);
    }

    public IBrush GridBrush
    {
        get => GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public IBrush TipBackground
    {
        get => GetValue(TipBackgroundProperty);
        set => SetValue(TipBackgroundProperty, value);
    }

    public IBrush SurfaceBrush
    {
        get => GetValue(SurfaceBrushProperty);
        set => SetValue(SurfaceBrushProperty, value);
    }

    public double ScaleMax
    {
        get => GetValue(ScaleMaxProperty);
        set => SetValue(ScaleMaxProperty, value);
    }

    public IReadOnlyList<string>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public SeriesLayout Layout
    {
        get => GetValue(LayoutProperty);
        set => SetValue(LayoutProperty, value);
    }

    public IReadOnlyList<IBrush>? SeriesBrushes
    {
        get => GetValue(SeriesBrushesProperty);
        set => SetValue(SeriesBrushesProperty, value);
    }

    public ValueMode Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public double Overall
    {
        get => GetValue(OverallProperty);
        set => SetValue(OverallProperty, value);
    }

    public double CompareOverall
    {
        get => GetValue(CompareOverallProperty);
        set => SetValue(CompareOverallProperty, value);
    }

    public string? AxisTitle
    {
        get => GetValue(AxisTitleProperty);
        set => SetValue(AxisTitleProperty, value);
    }

    public StatMetric MetricY
    {
        get => GetValue(MetricYProperty);
        set => SetValue(MetricYProperty, value);
    }

    public double OverallY
    {
        get => GetValue(OverallYProperty);
        set => SetValue(OverallYProperty, value);
    }

    public string? AxisTitleY
    {
        get => GetValue(AxisTitleYProperty);
        set => SetValue(AxisTitleYProperty, value);
    }

    /// <summary>
    /// Registers which properties cause a redraw and which change the desired size. Measure depends
    /// on the number of rows, the chart kind, the series layout (row height) and whether an axis
    /// title takes space.
    /// </summary>
    static StatChart()
    {
        AffectsRender<StatChart>(PointsProperty, KindProperty, MetricProperty,
            BarBrushProperty, TextBrushProperty, SeriesProperty, LayoutProperty, SeriesBrushesProperty, ScaleMaxProperty, ValuesProperty,
            OverallProperty, CompareOverallProperty, AxisTitleProperty, MetricYProperty, OverallYProperty, AxisTitleYProperty);
        AffectsMeasure<StatChart>(PointsProperty, KindProperty, SeriesProperty, LayoutProperty,
            AxisTitleProperty);
    }

    /// <summary>
    /// Bars and grid grow with their row count, while the other kinds take a fixed or available
    /// height. For example, 10 single-series bars without axis title need 10*26 + 16 + 38 + 0 =
    /// 314, and never less than 120. The grid uses the same header logic as renderGrid, so a tilted
    /// header reserves 70 instead of 24.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        int count = Points?.Count ?? 0;
        // An unbounded width, for example inside a horizontal scroll viewer, falls back to 600 so
        // the measured text has a width to fit in.
        double width = double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width;
        if (Kind == ChartKind.Grid)
        {
            double header = Points is { Count: > 0 } p ? gridHeaderHeight(p, width) : GridHeaderFlat;
            return new Size(width, Math.Max(120, count * RowHeight + TitleSpace + header));
        }
        if (Kind == ChartKind.Bars)
            return new Size(width, Math.Max(120, count * rowHeight() + TitleSpace + 38 + titleSpace));
        // Columns, lines, pie, radar and scatter use the available height but at least 240.
        // Unbounded height falls back to ColumnChartHeight.
        double height = double.IsInfinity(availableSize.Height) ? ColumnChartHeight : Math.Max(240, availableSize.Height);
        return new Size(width, height);
    }

    /// <summary>
    /// Finds the first hit area under the pointer, sets the hand cursor over a group, and redraws.
    /// The redraw also happens while the hovered index stays the same, because the tooltip follows
    /// the pointer.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        pointer = e.GetPosition(this);
        // The default tuple supplies index -1 when no area matches.
        int hit = hitAreas.FirstOrDefault(h => h.Area(pointer), (_ => false, -1)).Index;
        Cursor = hit >= 0 ? HandCursor : null;
        if (hit != hovered || hit >= 0)
        {
            hovered = hit;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Clears the hover when the pointer leaves, so no tooltip or highlight stays behind.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hovered = -1;
        InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds both hit lists from scratch on every frame, so hover and click only ever see the
    /// geometry of this drawing.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        hitAreas.Clear();
        partHits.Clear();
        // A transparent fill over the full bounds, so pointer events also arrive over empty parts
        // of the chart.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // Shows the empty-state text when there are no points, or when no point has a value and no
        // part has one either. The placeholder returns early with the hit lists empty, so no hover
        // is possible.
        if (Points is not { Count: > 0 } points || points.All(
                p => double.IsNaN(p.Value) && (p.Parts is null || !p.Parts.Any(part => !double.IsNaN(part.Value)))))
        {
            FormattedText placeholder = text(Tr.L("Keine Gefechte für diese Auswahl"), MutedBrush, 14);
            context.DrawText(placeholder, new Point((Bounds.Width - placeholder.Width) / 2, 40));
            return;
        }
        // Set before dispatch. renderPie may replace it with folded slices, and renderTip then
        // reads the replacement.
        tipPoints = points;
        switch (Kind)
        {
            case ChartKind.Bars: renderBars(context, points); break;
            case ChartKind.Pie: renderPie(context, points); break;
            case ChartKind.Radar: renderRadar(context, points); break;
            case ChartKind.Scatter: renderScatter(context, points); break;
            case ChartKind.Grid: renderGrid(context, points); break;
            default: renderVertical(context, points, line: Kind == ChartKind.Line); break;
        }
        // The count check keeps a hover index left over from a longer list from running past the
        // folded pie slices.
        if (hovered >= 0 && hovered < tipPoints.Count)
            renderTip(context, tipPoints[hovered]);
    }

    /// <summary>Zeichnet ohne Hover, für Standbild und Gegenüberstellung.</summary>
    public void RenderWithoutHover(DrawingContext context)
    {
        // Hides the hover for a single draw and restores it in finally, even when drawing throws.
        int keep = hovered;
        hovered = -1;
        try { Render(context); }
        finally { hovered = keep; }
    }

    /// <summary>
    /// Stores the rectangle's Contains method as the predicate, so rectangular areas and the custom
    /// shapes of pie, radar and scatter share one list.
    /// </summary>
    private void addHit(Rect area, int index) => hitAreas.Add((area.Contains, index));

    /// <summary>Teil einer Gruppe aus mehreren Reihen, für den Klick aufs einzelne Stück.</summary>
    private readonly List<(Rect Area, int Group, int Part)> partHits = new();

    /// <summary>
    /// Records one series value of one group. Used to report which part was clicked and to find the
    /// hovered grid cell.
    /// </summary>
    private void addPartHit(Rect area, int index, int part) => partHits.Add((area, index, part));

    /// <summary>Klick auf eine Gruppe; der Teil ist null, wenn das Diagramm nur eine Reihe trägt.</summary>
    public event EventHandler<ChartClickedEventArgs>? GroupClicked;

    /// <summary>
    /// Stores only the press position. The click is decided on release.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        pressedAt = e.GetPosition(this);
    }

    /// <summary>
    /// Raises GroupClicked for a left-button release within 6 units of the press point, measured as
    /// horizontal plus vertical distance. A release 4 right and 3 down (7) counts as a drag and is
    /// ignored.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Point end = e.GetPosition(this);
        // Nur ein Klick zählt, wer die Maus weiter bewegt hat, hat gezogen.
        if (e.InitialPressMouseButton != MouseButton.Left ||
            Math.Abs(end.X - pressedAt.X) + Math.Abs(end.Y - pressedAt.Y) > 6)
            return;
        // Tests the release point, not the last hover, so a click works even without a prior move
        // event.
        int index = hitAreas.FirstOrDefault(h => h.Area(end), (_ => false, -1)).Index;
        // Groups with no value and no parts are not clickable, matching their muted label.
        if (index < 0 || index >= tipPoints.Count ||
            (double.IsNaN(tipPoints[index].Value) && tipPoints[index].Parts is null))
            return;
        // Gruppe aus mehreren Reihen: das Stück unter dem Mauszeiger wird mitgegeben.
        int? part = !isMulti
            ? null
            : partHits.Where(p => p.Group == index && p.Area.Contains(end)).Select(p => (int?)p.Part).FirstOrDefault();
        // Reports the group label, the part index (null for single-series charts even when
        // partHits was filled, as in the grid) and the group index into tipPoints.
        GroupClicked?.Invoke(this, new ChartClickedEventArgs(tipPoints[index].Label, part, index));
    }

    /// <summary>
    /// Trägt das Diagramm mehrere Datenreihen, also je Punkt Teilwerte in <see cref="StatPoint.Parts"/>.
    /// </summary>
    private bool isMulti => Layout != SeriesLayout.Single && Series is { Count: > 0 }
        && Kind != ChartKind.Pie && Points is { Count: > 0 } points && points.Any(p => p.Parts is not null);

    /// <summary>Stapelt die Teilwerte übereinander statt sie als Gruppe nebeneinander zu zeigen.</summary>
    private bool isStacked => isMulti && Layout == SeriesLayout.Stacked;

    /// <summary>
    /// Number of series drawn per group: the Series count in multi mode, otherwise 1.
    /// </summary>
    private int seriesCount => isMulti ? Series!.Count : 1;

    /// <summary>
    /// Teilwerte einer Gruppe in einheitlicher Zahl. Ohne eigene Reihen bleibt es bei der einen Kennzahl,
    /// dann entspricht ein Teilwert genau dem Wert der Gruppe.
    /// </summary>
    private IReadOnlyList<StatPart> partsOf(StatPoint p)
        => isMulti ? p.Parts ?? Enumerable.Repeat(new StatPart(double.NaN, 0), seriesCount).ToList()
            : new[] { new StatPart(p.Value, p.Battles) { Low = p.Low, High = p.High, Units = p.Units } };

    /// <summary>Farbe einer Datenreihe, ohne Reihen gilt die eine Farbe des Diagramms.</summary>
    private IBrush seriesBrush(int index)
        => isMulti && SeriesBrushes is { } brushes && index < brushes.Count
            ? brushes[index] : BarBrush;

    /// <summary>
    /// Farbe für einen einzelnen Wert, Werte unter der Nulllinie stehen rot.
    /// Mit mehreren Reihen behält jede Reihe ihre Farbe.
    /// </summary>
    private IBrush partBrush(int index, double value)
        => value < baseline && !isMulti ? NegativeBrush : seriesBrush(index);

    /// <summary>Höhe einer Gruppenzeile, genug Raum für so viele Balken nebeneinander.</summary>
    private double rowHeight()
        => isMulti && Layout == SeriesLayout.Grouped
            ? Math.Max(RowHeight, seriesCount * (groupedBar + groupedGap) + 8)
            : RowHeight;

    /// <summary>Dicke eines einzelnen Balkens im gruppierten Diagramm.</summary>
    private double groupedBar => isMulti ? (seriesCount <= 2 ? 11 : 6) : 16;
    /// <summary>
    /// Gap between grouped bars: 4 for up to two series, 2 for more.
    /// </summary>
    private double groupedGap => seriesCount <= 2 ? 4 : 2;

    /// <summary>Raum für die Beschriftung der Wertachse, ohne Beschriftung entfällt er.</summary>
    private double titleSpace => string.IsNullOrEmpty(AxisTitle) ? 0 : TitleSpace;

    /// <summary>
    /// True for every non-NaN value, including infinities.
    /// </summary>
    private static bool has(double value) => !double.IsNaN(value);

    /// <summary>
    /// An interval needs value, Low and High all present. Missing any of them means no whisker, no
    /// band and full opacity.
    /// </summary>
    private static bool hasInterval(StatPart part)
        => has(part.Low) && has(part.High) && has(part.Value);

    /// <summary>
    /// Nulllinie des Wertebereichs; im Vergleich zum Schnitt in Prozent liegt sie bei 100.
    /// </summary>
    private double baseline => Values == ValueMode.Index ? 100 : 0;

    /// <summary>
    /// Computes the value axis range from values, interval ends and reference lines, then rounds it
    /// out to half of a nice step. Example: values 45 to 55 with baseline 0 give min 0 and max 55.
    /// The step is niceStep(55/5 = 11) = 20 halved to 10, so the range becomes 0 to 60.
    /// </summary>
    private (double Min, double Max) domain(IReadOnlyList<StatPoint> points, bool includeBaseline = true)
    {
        List<double> values = [], whiskers = [];
        foreach (StatPoint point in points)
        {
            // Stacked bars and columns only need the group total. Line and radar charts ignore
            // stacking and draw every part as its own value.
            if (isStacked && Kind != ChartKind.Line && Kind != ChartKind.Radar)
                // Gestapelt zählt die Summe der Gruppe.
                values.Add(point.Value);
            else foreach (StatPart part in partsOf(point))
            {
                values.Add(part.Value);
                if (!hasInterval(part)) continue;
                // Interval ends are collected only where they will be drawn: as whiskers, or as
                // the line chart's band.
                if (showWhiskers || Kind == ChartKind.Line)
                { whiskers.Add(part.Low); whiskers.Add(part.High); }
            }
        }
        // Reference lines are added so the overall line always falls inside the axis.
        values.AddRange(referenceLines().Select(r => r.Value));
        values = [.. values.Where(has)];
        // No finite values at all gives a unit range, so the later divisions by max - min stay
        // finite.
        if (values.Count == 0) return (0, 1);
        double min = values.Min(), max = values.Max();
        // The padding is the full span, or 10 % of |max| when the span is smaller. Whiskers may
        // stretch the range by at most half of it. With values 40 to 50 and a whisker reaching 80,
        // max grows only to 50 + 10/2 = 55.
        double pad = Math.Max(max - min, Math.Abs(max) * 0.1);
        // Intervalle weiten den Bereich, aber höchstens um die halbe Spanne.
        if (whiskers.Count > 0)
        {
            min = Math.Min(min, Math.Max(whiskers.Min(), min - pad / 2));
            max = Math.Max(max, Math.Min(whiskers.Max(), max + pad / 2));
        }
        // Bar and column charts start from the baseline. Line charts in absolute mode skip this to
        // use the height for the data.
        if (includeBaseline) { min = Math.Min(min, baseline); max = Math.Max(max, baseline); }
        // ScaleMax only raises the top and never lowers it.
        if (!double.IsNaN(ScaleMax)) max = Math.Max(max, ScaleMax);
        // A range that is nearly zero wide, for example a single value of 0, is widened to one
        // unit.
        if (max - min < 1e-9) max = min + 1;
        // Half a nice step makes rounding to the bounds finer than the tick spacing. The 1e-9
        // terms keep exact multiples from rounding one step further out.
        double step = niceStep((max - min) / 5) / 2;
        double top = Math.Ceiling(max / step - 1e-9) * step;
        double bottom = Math.Floor(min / step + 1e-9) * step;
        // Absolute percentage metrics are clipped to 0 to 100 after rounding.
        if (WoTFileReader.Statistics.StatsEngine.IsPercent(Metric) && Values == ValueMode.Absolute)
        { top = Math.Min(top, 100); bottom = Math.Max(bottom, 0); }
        return (bottom, top);
    }

    /// <summary>
    /// Yields tick values from the first step multiple at or above min up to max, with a tiny
    /// tolerance at the top. Example: 0 to 60 with step niceStep(12) = 20 yields 0, 20, 40, 60.
    /// </summary>
    private static IEnumerable<double> ticks(double min, double max)
    {
        double step = niceStep((max - min) / 5);
        for (double v = Math.Ceiling(min / step - 1e-9) * step; v <= max + step / 1000; v += step)
            yield return Math.Abs(v) < step / 1000 ? 0 : v;
    }

    /// <summary>Whisker nur, solange die Markierungen nicht zur Wolke verschmelzen.</summary>
    private bool showWhiskers => Kind switch
    {
        ChartKind.Bars => true,
        ChartKind.Line => (Points?.Count ?? 0) <= 40,
        ChartKind.Columns => (Points?.Count ?? 0) * seriesCount <= 40,
        _ => false,
    };

    /// <summary>
    /// Used to keep interval ends inside the axis range before mapping them to pixels.
    /// </summary>
    private static double clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    /// <summary>
    /// Rounds a raw step up to 1, 2, 2.5, 5 or 10 times a power of ten. Example: 0.37 has magnitude
    /// 0.1 and fraction 3.7, so it becomes 5 * 0.1 = 0.5. An input of 0 or less returns 1.
    /// </summary>
    private static double niceStep(double raw)
    {
        if (raw <= 0) return 1;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double fraction = raw / magnitude;
        return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 2.5 ? 2.5 : fraction <= 5 ? 5 : 10) * magnitude;
    }

    /// <summary>
    /// Bezugslinien für den Schnitt. In relativer Darstellung liegt der Schnitt auf der Nulllinie.
    /// </summary>
    private IReadOnlyList<(double Value, IBrush Brush, string Label)> referenceLines()
    {
        // Gestapelte Summen lassen sich nicht mit dem Schnitt einer Reihe vergleichen.
        if (isStacked) return Array.Empty<(double, IBrush, string)>();
        // In Deviation and Index mode the overall value is the baseline itself, so one line sits
        // there, labeled with the overall in absolute form.
        if (Values != ValueMode.Absolute)
            return has(Overall) ? new[] { (baseline, TextBrush, Tr.L("Schnitt {0}", formatAbsolute(Overall))) }
                                : Array.Empty<(double, IBrush, string)>();
        List<(double, IBrush, string)> lines = new();
        // The comparison line appears only with several series and a valid CompareOverall. The
        // first line then takes the first series color so each line matches its series.
        bool compare = isMulti && has(CompareOverall);
        if (has(Overall)) lines.Add((Overall, compare ? seriesBrush(0) : TextBrush, Tr.L("Schnitt {0}", format(Overall))));
        if (compare) lines.Add((CompareOverall, seriesBrush(1), Tr.L("Schnitt {0}", format(CompareOverall))));
        return lines;
    }

    /// <summary>Erklärt, was die Wertachse misst, oben links.</summary>
    private void drawAxisTitle(DrawingContext context)
    {
        if (!string.IsNullOrEmpty(AxisTitle))
            context.DrawText(text(AxisTitle, MutedBrush, 11), new Point(Pad, 6));
    }

    /// <summary>
    /// Horizontal bars, one row per group. The label column is on the left, the value axis is on
    /// top, and a space on the right holds the value text. Bars are stacked or grouped per
    /// isStacked. The method returns without drawing when fewer than 40 units remain for the plot.
    /// </summary>
    private void renderBars(DrawingContext context, IReadOnlyList<StatPoint> points)
    {
        double rowHeight = this.rowHeight();
        // Mit mehreren Reihen kleinere Zahlen am Balkenende.
        double valueSize = isMulti ? 10 : FontSize;
        // Beschriftungsspalte gemessen, nicht geschätzt.
        double labelWidth = Math.Min(240, points.Max(p => text(p.Label, TextBrush).Width) + FontSize);
        // Platz rechts für die breiteste Zahl am Balkenende.
        double valueWidth = points
            .SelectMany(p => partsOf(p).Select(part => part.Value).Append(p.Value))
            .Where(has).Select(v => text(format(v), TextBrush, valueSize).Width).DefaultIfEmpty(0).Max() + 10;
        double left = Pad + labelWidth, right = Bounds.Width - Pad - valueWidth;
        // The top 28 units hold the tick numbers, with the axis title space above them.
        double top = 28 + titleSpace;
        if (right - left < 40) return;
        var (min, max) = domain(points);
        double bottom = top + points.Count * rowHeight;
        drawAxisTitle(context);
        var grid = new Pen(GridBrush);
        // The right edge of the last drawn tick number. Any number starting within 8 units of it
        // is skipped.
        double lastLabelRight = double.NegativeInfinity;
        // Maps a value linearly from [min, max] onto [left, right].
        double AxisX(double v) => left + (v - min) / (max - min) * (right - left);
        foreach (double tick in ticks(min, max))
        {
            // Rounding to a pixel and adding 0.5 centers one-unit lines on a pixel, so they draw
            // sharp.
            double x = Math.Round(AxisX(tick)) + 0.5;
            context.DrawLine(grid, new Point(x, top - 4), new Point(x, bottom));
            var label = text(axisLabel(tick), MutedBrush, 11);
            // Achsenzahlen, die sich mit der vorigen überschneiden würden, entfallen.
            double lx = x - label.Width / 2;
            if (lx >= lastLabelRight + 8)
            {
                context.DrawText(label, new Point(lx, 6 + titleSpace));
                lastLabelRight = lx + label.Width;
            }
        }
        double baseX = AxisX(baseline);
        for (int i = 0; i < points.Count; i++)
        {
            StatPoint point = points[i];
            double y = top + i * rowHeight;
            // The hit row spans the full control width, so hovering a label also selects its
            // group.
            Rect row = new(0, y, Bounds.Width, rowHeight);
            addHit(row, i);
            if (i == hovered) context.FillRectangle(AppColors.RowHover, row);
            var label = text(point.Label, double.IsNaN(point.Value) ? MutedBrush : TextBrush);
            using (context.PushClip(new Rect(Pad, y, labelWidth - Pad, rowHeight)))
                context.DrawText(label, new Point(Pad, y + (rowHeight - label.Height) / 2));
            var parts = partsOf(point);
            // Stacked: each positive part runs from the previous end to the baseline plus the
            // running sum. With parts 3, -1 and 2, the pieces end at sums 3 and 5, and the
            // negative part is skipped.
            if (isStacked)
            {
                // Stücke von der Nulllinie aus aneinandergereiht, negative entfallen.
                double at = baseX;
                // Index of the last positive part. Only that piece loses the gap and gets rounded
                // corners. The value is -1 when no part is positive.
                int last = Enumerable.Range(0, parts.Count).LastOrDefault(k => parts[k].Value > 0, -1);
                for (int k = 0; k < parts.Count; k++)
                {
                    if (parts[k].Value <= 0) continue;
                    // Fuge von 2 px zwischen den Stücken, nicht hinter dem letzten.
                    double end = AxisX(baseline + sumUpTo(parts, k)), width = end - at - (k == last ? 0 : 2);
                    // Pieces narrower than half a unit are left out, but the next piece still
                    // starts at their end.
                    if (width > 0.5)
                    {
                        context.FillRectangle(seriesBrush(k),
                            new Rect(at, y + 5, width, rowHeight - 10), k == last ? 2 : 0);
                        // The hit rectangle is at least 2 units wide, so thin pieces can still be
                        // clicked.
                        addPartHit(new Rect(at, y, Math.Max(width, 2), rowHeight), i, k);
                    }
                    at = end;
                }
                if (has(point.Value))
                {
                    // Die Summe steht am Stapelende.
                    var total = text(format(point.Value), TextBrush);
                    context.DrawText(total, new Point(AxisX(point.Value) + 6, y + (rowHeight - total.Height) / 2));
                }
            }
            else
            {
                // Grouped: the bars of one group are centered vertically in the row, separated by
                // groupedGap.
                double group = parts.Count * groupedBar + (parts.Count - 1) * groupedGap;
                double barY = y + (rowHeight - group) / 2;
                for (int k = 0; k < parts.Count; k++, barY += groupedBar + groupedGap)
                {
                    StatPart part = parts[k];
                    if (!has(part.Value)) continue;
                    // far tracks the right end of bar or whisker, where the value label goes.
                    double x = AxisX(part.Value), far = Math.Max(baseX, x);
                    // The part's hit band covers the whole plot width at the bar's height, so the
                    // empty space after a short bar still selects it.
                    addPartHit(new Rect(left, barY - groupedGap / 2, right - left, groupedBar + groupedGap), i, k);
                    // Breite Intervalle blassen den Balken aus.
                    using (context.PushOpacity(opacityOf(part, min, max)))
                    {
                        context.FillRectangle(partBrush(k, part.Value),
                            new Rect(Math.Min(baseX, x), barY, Math.Max(1, Math.Abs(x - baseX)), groupedBar), 2);
                        if (hasInterval(part) && showWhiskers)
                        {
                            double mid = Math.Round(barY + groupedBar / 2) + 0.5;
                            drawWhisker(context, new Point(AxisX(clamp(part.Low, min, max)), mid),
                                new Point(AxisX(clamp(part.High, min, max)), mid), horizontal: true);
                            far = Math.Max(far, AxisX(clamp(part.High, min, max)));
                        }
                    }
                    // Zahlen nur bei höchstens zwei Reihen; Balken unter der Nulllinie tragen sie links.
                    if (parts.Count <= 2)
                    {
                        var value = text(format(part.Value), TextBrush, valueSize);
                        double vy = barY + (groupedBar - value.Height) / 2;
                        // A bar below the baseline prints its value left of the bar and its lower
                        // whisker end. When that would cross into the label column, continue is
                        // skipped and the value falls back to the right of far.
                        if (x < baseX)
                        {
                            double vx = Math.Min(x, hasInterval(part) ? AxisX(clamp(part.Low, min, max)) : x) - 6 - value.Width;
                            if (vx > left) { context.DrawText(value, new Point(vx, vy)); continue; }
                        }
                        context.DrawText(value, new Point(far + 6, vy));
                    }
                }
            }
        }
        // Reference lines are drawn last, so they lie on top of the bars.
        drawReferenceLinesVertical(context, AxisX, top - 4, bottom);
    }

    /// <summary>Senkrechte Bezugslinien im Balkendiagramm, beschriftet unter dem Diagramm.</summary>
    private void drawReferenceLinesVertical(DrawingContext context, Func<double, double> x, double top, double bottom)
    {
        // Right edge of the last drawn label. Lines are always drawn, but a label starting within
        // 6 units of the previous one is skipped.
        double lastRight = double.NegativeInfinity;
        foreach (var (value, brush, label) in referenceLines())
        {
            double px = Math.Round(x(value)) + 0.5;
            context.DrawLine(new Pen(brush, 1, ReferenceDash), new Point(px, top), new Point(px, bottom + 4));
            var text = this.text(label, brush, 10);
            // Keeps the label horizontally inside the control, between 8 and the right padding.
            double lx = Math.Clamp(px - text.Width / 2, 8, Bounds.Width - Pad - text.Width);
            if (lx <= lastRight + 6) continue;
            // Skips the label when it would fall below the control.
            if (bottom + 6 + text.Height > Bounds.Height) continue;
            context.FillRectangle(SurfaceBrush, new Rect(lx - 3, bottom + 5, text.Width + 6, text.Height), 2);
            context.DrawText(text, new Point(lx, bottom + 5));
            lastRight = lx + text.Width;
        }
    }

    /// <summary>Werte der Reihen bis einschließlich der gegebenen, negative zählen null.</summary>
    private static double sumUpTo(IReadOnlyList<StatPart> parts, int index)
    {
        // Example: parts 3, -1, 2 give sumUpTo(…, 1) = 3 and sumUpTo(…, 2) = 5.
        double sum = 0;
        for (int k = 0; k <= index; k++) if (parts[k].Value > 0) sum += parts[k].Value;
        return sum;
    }

    /// <summary>Deckkraft nach der Breite des Intervalls im Verhältnis zum Wertebereich.</summary>
    private static double opacityOf(StatPart part, double min, double max)
    {
        // Without an interval, or with an empty range, the opacity is full.
        if (!hasInterval(part) || max <= min) return 1;
        // Example: an interval 25 wide on a range of 100 gives t = 0.25, fade = (0.25 - 0.15) /
        // 0.2 = 0.5, and opacity 1 - 0.5 * 0.6 = 0.7. At t of 0.35 or more the opacity is
        // PaleOpacity.
        double t = (part.High - part.Low) / (max - min);
        double fade = Math.Clamp((t - PaleFrom) / (PaleTo - PaleFrom), 0, 1);
        return 1 - fade * (1 - PaleOpacity);
    }

    /// <summary>Fehlerbalken mit Querstrichen an beiden Enden.</summary>
    private void drawWhisker(DrawingContext context, Point from, Point to, bool horizontal)
    {
        // Draws the main line, then 6-unit caps across it at both ends, vertical caps for a
        // horizontal whisker and horizontal caps for a vertical one.
        var pen = new Pen(TextBrush);
        context.DrawLine(pen, from, to);
        if (horizontal)
        {
            context.DrawLine(pen, new Point(from.X, from.Y - 3), new Point(from.X, from.Y + 3));
            context.DrawLine(pen, new Point(to.X, to.Y - 3), new Point(to.X, to.Y + 3));
        }
        else
        {
            context.DrawLine(pen, new Point(from.X - 3, from.Y), new Point(from.X + 3, from.Y));
            context.DrawLine(pen, new Point(to.X - 3, to.Y), new Point(to.X + 3, to.Y));
        }
    }

    /// <summary>Zahl in der Art der Kennzahl und der gewählten Darstellung.</summary>
    private string format(double value) => WoTFileReader.Statistics.StatsEngine.FormatValue(Metric, value, Values);

    /// <summary>Zahl in ihrer absoluten Form.</summary>
    private string formatAbsolute(double value) => WoTFileReader.Statistics.StatsEngine.FormatValue(Metric, value);

    /// <summary>
    /// Zahl an der Achse. Große absolute Werte ab 10.000 werden in Tausend oder Millionen gekürzt.
    /// </summary>
    private string axisLabel(double value, StatMetric? metric = null)
    {
        // The metric parameter lets the scatter chart format each axis with its own metric.
        var m = metric ?? Metric;
        // Percent metrics, index mode and values below 10,000 use the normal value formatting.
        // Only larger absolute or deviation values are shortened.
        if (Values == ValueMode.Index || WoTFileReader.Statistics.StatsEngine.IsPercent(m) || Math.Abs(value) < 10_000)
            return WoTFileReader.Statistics.StatsEngine.FormatValue(m, value, Values);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Deviation values get an explicit plus sign and a proper minus sign. Zero stays unsigned.
        string format = Values == ValueMode.Deviation ? "+0.#;−0.#;0" : "0.#";
        // Example: 25000 becomes "25" and 12345 becomes "12.3" in the thousands pattern. 1,500,000
        // becomes "1.5" in the millions pattern, with the decimal separator of the current
        // culture.
        return Math.Abs(value) >= 1_000_000
            ? Tr.L("{0} Mio.", (value / 1_000_000).ToString(format, culture))
            : Tr.L("{0} Tsd.", (value / 1_000).ToString(format, culture));
    }

    /// <summary>
    /// Gefechte hinter einem Wert, bei Trefferkennzahlen zusätzlich die Zahl der Treffer.
    /// </summary>
    private string countOf(StatPart part)
        => WoTFileReader.Statistics.StatsEngine.IsHitMetric(Metric) && part.Units > 0
            ? Tr.L("{0:N0} Treffer in {1}", part.Units, WoTFileReader.App.ViewModels.Format.Battles(part.Battles))
            : WoTFileReader.App.ViewModels.Format.Battles(part.Battles);

    /// <summary>Absoluter Wert eines dargestellten Werts.</summary>
    private double absoluteOf(double shown, double overall) => Values switch
    {
        ValueMode.Deviation => shown + overall,
        ValueMode.Index => shown * overall / 100,
        _ => shown,
    };

    /// <summary>
    /// Builds text in the control's inherited font family and the current culture. Every label is
    /// measured through this helper before it is placed.
    /// </summary>
    private FormattedText text(string value, IBrush brush, double size = FontSize,
                               FontWeight weight = FontWeight.Normal)
        => new(value, System.Globalization.CultureInfo.CurrentCulture,
               FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this), weight: weight), size, brush);

    /// <summary>Datenwolke beim Darauffahren: Wert, Intervall und Gefechte.</summary>
    private void renderTip(DrawingContext context, StatPoint point)
    {
        // Im Raster hängt die Datenwolke am einzelnen Feld.
        if (Kind == ChartKind.Grid && renderGridTip(context, point, hovered)) return;
        // Scatter tooltip: label, both axis values with their titles, and the battle or hit count.
        if (Kind == ChartKind.Scatter)
        {
            drawTipBox(context, new List<FormattedText>
            {
                text(point.Label, TextBrush, FontSize, FontWeight.SemiBold),
                text(AxisTitle + ": " + format(point.Value), TextBrush),
                text(AxisTitleY + ": " + formatY(point.Y), TextBrush),
                text(countOf(new StatPart(point.Value, point.Battles) { Units = point.Units }), MutedBrush, 11),
            });
            return;
        }
        var header = text(point.Label, TextBrush, FontSize, FontWeight.SemiBold);
        var rows = new List<(IBrush? Mark, FormattedText Text)>();
        // A group with no value and no parts gets a single "no battles" row.
        if (double.IsNaN(point.Value) && point.Parts is null)
            rows.Add((null, text(Tr.L("Keine Gefechte"), MutedBrush)));
        else
        {
            var parts = partsOf(point);
            // Series names are shown only in multi mode, where each row also gets a color mark.
            var names = isMulti ? Series! : Array.Empty<string>();
            for (int i = 0; i < parts.Count; i++)
            {
                StatPart part = parts[i];
                // Die zweite Reihe misst sich am zweiten Schnitt, sofern es ihn gibt.
                double overall = i == 1 && has(CompareOverall) ? CompareOverall : Overall;
                string prefix = i < names.Count ? names[i] + ": " : "";
                if (!has(part.Value))
                {
                    rows.Add((isMulti ? seriesBrush(i) : null, text(prefix + Tr.L("kein Wert"), TextBrush)));
                    continue;
                }
                // Bei absoluten Gefechtszahlen steht die Gefechtszahl selbst als Wert.
                string count = Metric == StatMetric.Battles && Values == ValueMode.Absolute
                    ? countOf(part) : format(part.Value);
                rows.Add((isMulti ? seriesBrush(i) : null, text(prefix + count, TextBrush)));
                var detail = new List<string>();
                // Relative modes list the absolute value and the overall. Absolute mode lists the
                // deviation from the overall, except for stacked charts and summable metrics.
                if (Values != ValueMode.Absolute && has(overall))
                    detail.Add(Tr.L("{0}, Schnitt {1}", formatAbsolute(absoluteOf(part.Value, overall)), formatAbsolute(overall)));
                else if (has(overall) && !isStacked && !WoTFileReader.Statistics.StatsEngine.IsSummable(Metric))
                    detail.Add(Tr.L("{0} gegenüber dem Schnitt", WoTFileReader.Statistics.StatsEngine.FormatValue(Metric, part.Value - overall, ValueMode.Deviation)));
                if (hasInterval(part))
                    detail.Add(Tr.L("95 %: {0} bis {1}", format(part.Low), format(part.High)));
                if (Metric != StatMetric.Battles || Values != ValueMode.Absolute)
                    detail.Add(countOf(part));
                if (detail.Count > 0)
                    rows.Add((null, text(string.Join(" · ", detail), MutedBrush, 11)));
            }
            // Stacked groups end with the group total and its battle count.
            if (isStacked)
            {
                string battles = WoTFileReader.App.ViewModels.Format.Battles(point.Battles);
                rows.Add((null, text(Metric == StatMetric.Battles
                    ? Tr.L("Gesamt: {0}", battles)
                    : Tr.L("Gesamt: {0} · {1}", format(point.Value), battles), MutedBrush)));
            }
        }
        // Room for the 10-unit color mark in front of each multi-series row.
        double markW = isMulti ? 16 : 0;
        double width = Math.Max(header.Width, rows.Max(r => r.Text.Width) + markW) + 16;
        double height = header.Height + rows.Sum(r => r.Text.Height + 1) + FontSize;
        // The box opens 14 units below and right of the pointer. Near the right or bottom edge it
        // is pushed back inside, but never past 2 from the top-left corner.
        double x = Math.Min(pointer.X + 14, Bounds.Width - width - 2);
        double y = Math.Min(pointer.Y + 14, Bounds.Height - height - 2);
        Rect box = new(Math.Max(2, x), Math.Max(2, y), width, height);
        context.DrawRectangle(TipBackground, new Pen(GridBrush), box, 4, 4);
        context.DrawText(header, new Point(box.X + Pad, box.Y + 5));
        double ry = box.Y + 6 + header.Height;
        foreach (var (mark, line) in rows)
        {
            if (mark is not null)
                context.FillRectangle(mark, new Rect(box.X + Pad, ry + (line.Height - 10) / 2, 10, 10), 2);
            context.DrawText(line, new Point(box.X + Pad + markW, ry));
            ry += line.Height + 1;
        }
    }

    /// <summary>Spalten des Rasters: die Reihen, sonst die eine Kennzahl.</summary>
    private IReadOnlyList<string> gridColumns => isMulti ? Series! : new[] { AxisTitle ?? "" };

    /// <summary>
    /// The header is 70 high for tilted column titles and 24 high for flat ones. Cells are at least
    /// 46 wide, even if the row then overflows the control.
    /// </summary>
    private const double GridHeaderTilted = 70, GridHeaderFlat = 24, MinCellWidth = 46;

    /// <summary>Beschriftungsspalte breit genug für die längste Beschriftung.</summary>
    private double gridLabelWidth(IReadOnlyList<StatPoint> points)
        => Math.Min(220, points.Max(p => text(p.Label, TextBrush).Width) + FontSize);

    /// <summary>
    /// The remaining width is split evenly among the columns. With no columns it is divided by 1
    /// instead of 0.
    /// </summary>
    private double gridCellWidth(IReadOnlyList<StatPoint> points, double width)
        => Math.Max(MinCellWidth, (width - Pad - gridLabelWidth(points) - Pad) / Math.Max(1, gridColumns.Count));

    /// <summary>
    /// Kopfhöhe. Passen die Überschriften waagerecht in ihre Felder, bleibt es bei der flachen Zeile,
    /// sonst werden sie gedreht.
    /// </summary>
    private double gridHeaderHeight(IReadOnlyList<StatPoint> points, double width)
    {
        // Used both by MeasureOverride and by renderGrid, so the reserved header height matches
        // the drawn one.
        double cell = gridCellWidth(points, width);
        bool fits = gridColumns.All(c => text(c, TextBrush, 11).Width <= cell - 6);
        return fits ? GridHeaderFlat : GridHeaderTilted;
    }

    /// <summary>Quantil einer sortierten Liste.</summary>
    private static double quantile(List<double> sorted, double q)
        => sorted[(int)Math.Round(q * (sorted.Count - 1))];

    /// <summary>
    /// Farbfeld je Gruppe und Spalte. Die Farbe folgt dem Wert, in relativer Darstellung der Abweichung vom Schnitt.
    /// </summary>
    private void renderGrid(DrawingContext context, IReadOnlyList<StatPoint> points)
    {
        // One row per group and one cell per column. Cell color encodes the value, and the number
        // is printed inside when it fits.
        var columns = gridColumns;
        double labelWidth = gridLabelWidth(points);
        double left = Pad + labelWidth;
        double cell = gridCellWidth(points, Bounds.Width);
        double header = gridHeaderHeight(points, Bounds.Width);
        double top = Pad + header;

        List<double> values = points.SelectMany(partsOf).Select(p => p.Value).Where(has).ToList();
        // Without any value nothing is drawn and no hit areas are added.
        if (values.Count == 0) return;
        values.Sort();
        // 5/95 statt Min/Max, damit einzelne Ausreißer die Farbskala nicht stauchen.
        double min = quantile(values, 0.05);
        double max = quantile(values, 0.95);
        // Relative modes scale colors by the 95th percentile of the distance from the baseline, so
        // the palette is symmetric around it. Absolute mode does not use spread.
        double spread = Values == ValueMode.Absolute ? 0
            : quantile(values.Select(v => Math.Abs(v - baseline)).OrderBy(v => v).ToList(), 0.95);

        // Relative modes pass a signed, scaled deviation (0 when spread is 0) to the diverging
        // ramp. Absolute mode passes the position between the 5th and 95th percentiles to the
        // sequential ramp, or 1 when they coincide.
        string CellColor(double v)
        {
            var palette = AppColors.Palette;
            return Values != ValueMode.Absolute
                ? ColorRamp.Diverging(spread > 0 ? (v - baseline) / spread : 0,
                                      palette.RampNegative, palette.RampNeutral, palette.RampHigh)
                : ColorRamp.Sequential(max > min ? (v - min) / (max - min) : 1,
                                       palette.RampLow, palette.RampHigh);
        }

        // Spaltenköpfe waagerecht, wenn sie passen, sonst gedreht.
        for (int i = 0; i < columns.Count; i++)
        {
            var head = text(columns[i], TextBrush, 11);
            double cx = left + cell * (i + 0.5);
            // A title that fits its cell minus 6 is centered above it. Otherwise it is rotated 30°
            // up to the right from the cell center. It is clipped to a region three cells wide and
            // the header high.
            if (head.Width <= cell - 6)
                context.DrawText(head, new Point(cx - head.Width / 2, top - head.Height - 4));
            else using (context.PushClip(new Rect(left + cell * i - 4, 8, cell * 3, header - 2)))
            using (context.PushTransform(
                Matrix.CreateRotation(-Math.PI / 6) * Matrix.CreateTranslation(cx - 4, top - 6)))
                context.DrawText(head, new Point(0, -head.Height));
        }

        // Cell borders in the surface color, 2 wide, so neighboring cells look separated.
        var edge = new Pen(SurfaceBrush, 2);
        for (int i = 0; i < points.Count; i++)
        {
            StatPoint point = points[i];
            double y = top + i * RowHeight;
            // The row hit area spans the full width. partHits below supply the single cell for the
            // tooltip.
            addHit(new Rect(0, y, Bounds.Width, RowHeight), i);
            var label = text(point.Label, TextBrush,
                             weight: i == hovered ? FontWeight.SemiBold : FontWeight.Normal);
            using (context.PushClip(new Rect(Pad, y, labelWidth - Pad, RowHeight)))
                context.DrawText(label, new Point(Pad, y + (RowHeight - label.Height) / 2));

            var parts = partsOf(point);
            // Stops at whichever is shorter, the columns or the parts of this group.
            for (int c = 0; c < columns.Count && c < parts.Count; c++)
            {
                Rect area = new(left + cell * c, y, cell, RowHeight);
                addPartHit(area, i, c);
                StatPart part = parts[c];
                if (!has(part.Value))
                {
                    // Ohne Wert nur ein leerer Rahmen.
                    context.DrawRectangle(null, new Pen(GridBrush), area.Deflate(3), 3, 3);
                    continue;
                }
                string color = CellColor(part.Value);
                // Interval fading uses the full data range, stretched to include the baseline, not
                // the percentile range used for colors.
                using (context.PushOpacity(
                    opacityOf(part, Math.Min(values[0], baseline), Math.Max(values[^1], baseline))))
                    context.DrawRectangle(new SolidColorBrush(Color.Parse(color)), edge, area, 3, 3);
                // Schrift in Weiß oder Dunkel, je nachdem, was auf dem Feld den höheren Kontrast hat.
                var mark = text(format(part.Value), ColorRamp.Contrast(color, "#ffffff") >= ColorRamp.Contrast(color, "#161616")
                    ? Brushes.White : InkDark, 11);
                // Breiter als das Feld bleibt die Zahl weg.
                if (mark.Width < cell - 4)
                    context.DrawText(mark, new Point(area.Center.X - mark.Width / 2, area.Center.Y - mark.Height / 2));
            }
            // Die Zeile unter dem Mauszeiger bekommt einen Rahmen.
            if (i == hovered)
                context.DrawRectangle(null, new Pen(TextBrush),
                    new Rect(Pad / 2, y + 1, left - Pad + cell * columns.Count + 4, 24),
                    3, 3);
        }
    }

    /// <summary>
    /// Datenwolke für das einzelne Feld unter dem Mauszeiger statt für die ganze Zeile.
    /// </summary>
    private bool renderGridTip(DrawingContext context, StatPoint point, int index)
    {
        // Finds the cell of the hovered row under the pointer. It returns false over the label
        // column, so renderTip falls back to the row tooltip.
        var hit = partHits.FirstOrDefault(h => h.Group == index && h.Area.Contains(pointer));
        var parts = partsOf(point);
        // A default tuple (empty Area) means no cell matched.
        if (hit.Area == default || hit.Part >= parts.Count) return false;
        StatPart part = parts[hit.Part];
        var lines = new List<string> { isMulti ? point.Label + " · " + gridColumns[hit.Part] : point.Label };
        if (!has(part.Value))
            lines.Add(Tr.L("zu wenige Gefechte ({0})", part.Battles));
        else
        {
            lines.Add(format(part.Value));
            if (hasInterval(part)) lines.Add(Tr.L("95 %: {0} bis {1}", format(part.Low), format(part.High)));
            lines.Add(countOf(part));
        }
        // The first line (label and column) is bold at 12, the second line uses the text color,
        // and the rest are muted at 11.
        drawTipBox(context, lines.Select((r, i) => text(r,
            i <= 1 ? TextBrush : MutedBrush,
            i == 0 ? 12 : 11, i == 0 ? FontWeight.SemiBold : FontWeight.Normal)).ToList());
        return true;
    }

    /// <summary>Datenwolke aus Zeilen, von oben nach unten.</summary>
    private void drawTipBox(DrawingContext context, IReadOnlyList<FormattedText> lines)
    {
        // Same placement as the row tooltip, but with no header and no color marks.
        double width = lines.Max(l => l.Width) + 16;
        double height = lines.Sum(l => l.Height + 1) + 10;
        double x = Math.Min(pointer.X + 14, Bounds.Width - width - 2);
        double y = Math.Min(pointer.Y + 14, Bounds.Height - height - 2);
        Rect box = new(Math.Max(2, x), Math.Max(2, y), width, height);
        context.DrawRectangle(TipBackground, new Pen(GridBrush), box, 4, 4);
        double ry = box.Y + 5;
        foreach (var line in lines)
        {
            context.DrawText(line, new Point(box.X + Pad, ry));
            ry += line.Height + 1;
        }
    }

    /// <summary>Höchstzahl der Stücke im Kreis, so viele Farben gibt es.</summary>
    private static int MaxSlices => ChartColors.Split.Count;

    /// <summary>
    /// Ring je Gruppe. Gibt es mehr Gruppen als Farben, werden die übrigen zu „Sonstige“ zusammengefasst.
    /// </summary>
    private void renderPie(DrawingContext context, IReadOnlyList<StatPoint> points)
    {
        // Draws a donut with a legend. Summable metrics size slices by value and all others by
        // battle count. NaN groups are dropped, and surplus groups are folded so no two slices
        // share a color.
        bool summable = StatsEngine.IsSummable(Metric);
        // Summierbare Kennzahlen teilen den Kreis nach Wert, alle anderen nach Gefechten.
        var slices = points.Where(p => !double.IsNaN(p.Value)).ToList();
        // Folding keeps MaxSlices - 1 slices and merges the rest into one. Example: with 8 colors
        // and 11 slices, 7 stay and the other 4 become one slice labeled with a count of 4.
        bool folded = slices.Count > MaxSlices;
        if (folded)
        {
            var rest = slices.Skip(MaxSlices - 1).ToList();
            int restBattles = rest.Sum(p => p.Battles);
            // The merged value is the sum for summable metrics and a battle-weighted mean for the
            // others, or 0 when the merged groups have no battles.
            double restValue = summable ? rest.Sum(p => p.Value)
                : restBattles == 0 ? 0 : rest.Sum(p => p.Value * p.Battles) / restBattles;
            slices = slices.Take(MaxSlices - 1).Append(new StatPoint(Tr.L("Sonstige ({0})", rest.Count), restValue, restBattles)).ToList();
        }
        // Hover and click indices now refer to these slices, not to Points.
        tipPoints = slices;
        // Negative values count as zero. A total of 0 or less shows a message instead.
        double total = slices.Sum(p => summable ? Math.Max(0, p.Value) : p.Battles);
        if (total <= 0)
        {
            FormattedText placeholder = text(Tr.L("Keine positiven Werte für ein Kreisdiagramm"), MutedBrush, 14);
            context.DrawText(placeholder, new Point((Bounds.Width - placeholder.Width) / 2, 40));
            return;
        }
        var labels = slices.Select((p, i) => (
            Label: text(p.Label, TextBrush),
            Share: text(formatAbsolute(p.Value), TextBrush),
            Pct: text(((summable ? Math.Max(0, p.Value) : p.Battles) / total).ToString("P1", System.Globalization.CultureInfo.CurrentCulture), MutedBrush))).ToList();
        double labelW = Math.Min(220, labels.Max(l => l.Label.Width)),
               shareW = labels.Max(l => l.Share.Width), pctW = labels.Max(l => l.Pct.Width);
        // The percentage column is shown for every metric except the battle share, which is
        // already a share.
        bool isAbsolute = Metric != StatMetric.ShareOfBattles;
        double textLeft = 22 + labelW + 16 + shareW + (isAbsolute ? 14 + pctW : 0);
        double stripH = slices.Count * RowHeight;
        // The legend goes to the right when at least 260 units remain for the circle. Otherwise it
        // goes below, and the circle keeps at least 160 in height.
        bool stripRight = Bounds.Width - textLeft - 24 >= 260;
        Rect pieArea = stripRight
            ? new Rect(Pad, Pad, Bounds.Width - textLeft - 24, Bounds.Height - 16)
            : new Rect(Pad, Pad, Bounds.Width - 16, Math.Max(160, Bounds.Height - stripH - 24));
        double radius = Math.Min(pieArea.Width, pieArea.Height) / 2 - 6;
        // A radius under 30 draws nothing.
        if (radius < 30) return;
        Point center = pieArea.Center;
        double inner = radius * 0.55;

        // Im Uhrzeigersinn ab zwölf Uhr, innen bleibt Platz für die Summe.
        double start = -Math.PI / 2;
        for (int i = 0; i < slices.Count; i++)
        {
            double sweep = (summable ? Math.Max(0, slices[i].Value) : slices[i].Battles) / total * 2 * Math.PI;
            // Slices with zero size get no geometry and no hit area.
            if (sweep <= 0) continue;
            bool focus = i == hovered;
            int pull = focus ? 6 : 0;
            double middle = start + sweep / 2;
            // The hovered slice is drawn shifted 6 units outward along its bisector.
            Point offset = new(center.X + Math.Cos(middle) * pull, center.Y + Math.Sin(middle) * pull);
            context.DrawGeometry(folded && i == slices.Count - 1 ? ChartColors.Other : ChartColors.Split[i],
                new Pen(SurfaceBrush, 1.5), donutSlice(offset, radius, inner, start, sweep));
            double sliceStart = start;
            // Tests against the unshifted center with the radius plus 6, so the pulled-out slice
            // stays hoverable. The copy of start keeps each predicate on its own slice angle after
            // the loop moves on.
            hitAreas.Add((p => inSlice(p, center, radius + 6, inner, sliceStart, sweep), i));
            start += sweep;
        }

        int battles = slices.Sum(p => p.Battles);
        // The hole shows the total value for summable metrics other than the battle share,
        // otherwise the total battle count.
        FormattedText centerValue = text(summable && Metric != StatMetric.ShareOfBattles ? formatAbsolute(slices.Sum(p => p.Value)) : battles.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), TextBrush, 20, FontWeight.SemiBold);
        FormattedText centerLabel = text(Metric == StatMetric.TotalCredits ? "Credits" : Tr.L("Gefechte"), MutedBrush);
        // The center text is drawn only when it fits within 1.8 inner radii.
        if (centerValue.Width < inner * 1.8)
        {
            context.DrawText(centerValue, new Point(center.X - centerValue.Width / 2, center.Y - centerValue.Height + 4));
            context.DrawText(centerLabel, new Point(center.X - centerLabel.Width / 2, center.Y + 4));
        }

        // Legende rechts vom Kreis, bei Platzmangel darunter.
        double stripLeft = stripRight ? Bounds.Width - textLeft - Pad : Math.Max(Pad, (Bounds.Width - textLeft) / 2);
        double stripTop = stripRight ? Math.Max(Pad, center.Y - stripH / 2) : pieArea.Bottom + Pad;
        for (int i = 0; i < slices.Count; i++)
        {
            StatPoint point = slices[i];
            var (labelText, shareText, pct) = labels[i];
            double cy = stripTop + i * RowHeight;
            Rect row = new(stripLeft - 4, cy, textLeft + 8, RowHeight);
            // Legend rows use the same index as their slice, so hovering either highlights both
            // and shows the same tooltip.
            addHit(row, i);
            if (i == hovered) context.FillRectangle(AppColors.RowHover, row, 3);
            context.FillRectangle(folded && i == slices.Count - 1 ? ChartColors.Other : ChartColors.Split[i], new Rect(stripLeft, cy + Pad, FontSize, FontSize), 2);
            using (context.PushClip(new Rect(stripLeft + 22, cy, labelW, RowHeight)))
                context.DrawText(labelText, new Point(stripLeft + 22, cy + (RowHeight - labelText.Height) / 2));
            // The value and percentage columns are right aligned to their widest entry.
            double shareRight = stripLeft + 22 + labelW + 16 + shareW;
            context.DrawText(shareText, new Point(shareRight - shareText.Width, cy + (RowHeight - shareText.Height) / 2));
            if (isAbsolute)
                context.DrawText(pct, new Point(shareRight + 14 + pctW - pct.Width, cy + (RowHeight - pct.Height) / 2));
        }
    }

    /// <summary>Ringstück, bei vollem Umlauf ein geschlossener Ring.</summary>
    private static Geometry donutSlice(Point c, double outer, double inner, double start, double sweep)
    {
        // Point at radius r and angle a around the center c.
        Point At(double r, double a) => new(c.X + Math.Cos(a) * r, c.Y + Math.Sin(a) * r);
        // A full circle, where the arc would start and end at the same point, is drawn as the
        // outer disc minus the inner one.
        if (sweep >= Math.PI * 2 - 1e-6)
            return new CombinedGeometry(GeometryCombineMode.Exclude,
                new EllipseGeometry(new Rect(c.X - outer, c.Y - outer, 2 * outer, 2 * outer)),
                new EllipseGeometry(new Rect(c.X - inner, c.Y - inner, 2 * inner, 2 * inner)));
        // The large-arc flag is needed once a slice exceeds half the circle. Otherwise the short
        // arc would be drawn.
        bool large = sweep > Math.PI;
        StreamGeometry geometry = new();
        using StreamGeometryContext sink = geometry.Open();
        sink.BeginFigure(At(outer, start), true);
        // Outer arc clockwise, a straight edge inward, then the inner arc back counterclockwise to
        // close the ring piece.
        sink.ArcTo(At(outer, start + sweep), new Size(outer, outer), 0, large, SweepDirection.Clockwise);
        sink.LineTo(At(inner, start + sweep));
        sink.ArcTo(At(inner, start), new Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
        sink.EndFigure(true);
        return geometry;
    }

    /// <summary>
    /// True when the point lies between the two radii and within the slice angle. Normalizing the
    /// angle relative to start into [0, 2π) handles slices that cross the -π/π seam. Example: start
    /// -π/2 and a point straight right of the center (angle 0) give offset π/2.
    /// </summary>
    private static bool inSlice(Point p, Point c, double outer, double inner, double start, double sweep)
    {
        double dx = p.X - c.X, dy = p.Y - c.Y, distance = Math.Sqrt(dx * dx + dy * dy);
        if (distance < inner || distance > outer) return false;
        double angle = Math.Atan2(dy, dx);
        double offset = ((angle - start) % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2);
        return offset <= sweep;
    }

    /// <summary>Netzdiagramm: eine Achse je Gruppe, ein Netz je Reihe.</summary>
    private void renderRadar(DrawingContext context, IReadOnlyList<StatPoint> points)
    {
        // With fewer than three axes the net would collapse to a line, so a message is drawn
        // instead.
        if (points.Count < 3)
        {
            FormattedText placeholder = text(Tr.L("Ein Netzdiagramm braucht mindestens 3 Gruppen"), MutedBrush, 14);
            context.DrawText(placeholder, new Point((Bounds.Width - placeholder.Width) / 2, 40));
            return;
        }
        var labels = points.Select(p => text(p.Label, TextBrush, 11)).ToList();
        double labelW = Math.Min(140, labels.Max(l => l.Width));
        Point center = new(Bounds.Width / 2, Bounds.Height / 2 + 4 + titleSpace / 2);
        // The radius leaves room for labels at the sides (up to 140 wide) and 30 at top and
        // bottom. Below 40 nothing is drawn.
        double radius = Math.Min(Bounds.Width / 2 - labelW - 16, Bounds.Height / 2 - 30 - titleSpace / 2);
        if (radius < 40) return;
        var (min, max) = domain(points);
        int count = points.Count;
        drawAxisTitle(context);
        var grid = new Pen(GridBrush);
        // The tick at min is the center point, so it gets no ring.
        var ringTicks = ticks(min, max).Where(t => t > min).ToList();
        // Axis 0 points straight up, and the others follow clockwise at equal angles.
        double Axis(int i) => -Math.PI / 2 + i * 2 * Math.PI / count;
        Point Corner(int i, double v)
        {
            // The distance from the center is linear in the value, so min sits at the center and
            // max on the outer ring.
            double r = (v - min) / (max - min) * radius;
            return new(center.X + Math.Cos(Axis(i)) * r, center.Y + Math.Sin(Axis(i)) * r);
        }

        Geometry polygon(IEnumerable<Point> corners, bool filled)
        {
            List<Point> points = corners.ToList();
            StreamGeometry geometry = new();
            using StreamGeometryContext sink = geometry.Open();
            sink.BeginFigure(points[0], filled);
            foreach (Point p in points.Skip(1)) sink.LineTo(p);
            sink.EndFigure(true);
            return geometry;
        }

        // Ringe für die Achsenwerte, dann Speichen, dann Bezugslinien.
        foreach (double tick in ringTicks)
            context.DrawGeometry(null, grid, polygon(Enumerable.Range(0, count).Select(i => Corner(i, tick)), false));
        for (int i = 0; i < count; i++)
            context.DrawLine(grid, center, Corner(i, max));
        foreach (var (value, brush, _) in referenceLines())
        {
            // A reference value at or below min would collapse to the center, so it is skipped.
            if (value <= min) continue;
            context.DrawGeometry(null, new Pen(brush, 1, ReferenceDash),
                polygon(Enumerable.Range(0, count).Select(i => Corner(i, value)), false));
        }
        foreach (double tick in ringTicks)
        {
            // Ring values are labeled along the first, upward axis.
            FormattedText label = text(axisLabel(tick), MutedBrush, 10);
            Point on = Corner(0, tick);
            context.DrawText(label, new Point(on.X + 4, on.Y - label.Height / 2));
        }

        // Je Reihe ein Netz, fehlende Werte fallen auf die Mitte.
        for (int k = 0; k < seriesCount; k++)
        {
            List<Point> corners = Enumerable.Range(0, count).Select(i =>
            {
                var parts = partsOf(points[i]);
                // A missing value pulls that corner to the center, so the net stays closed.
                return k < parts.Count && has(parts[k].Value) ? Corner(i, parts[k].Value) : center;
            }).ToList();
            IBrush brush = seriesBrush(k);
            // Only solid brushes get a translucent fill, 0.12 with several overlapping nets and
            // 0.25 with one. Other brushes fill opaque.
            IBrush fill = brush is ISolidColorBrush solid ? new SolidColorBrush(solid.Color, isMulti ? 0.12 : 0.25) : brush;
            context.DrawGeometry(fill, new Pen(brush, 2, null, PenLineCap.Flat, PenLineJoin.Round),
                polygon(corners, true));
            for (int i = 0; i < count; i++)
            {
                var parts = partsOf(points[i]);
                if (k >= parts.Count || !has(parts[k].Value)) continue;
                // Fades each dot by its interval width, and enlarges the hovered group's dot.
                using var opacity = context.PushOpacity(opacityOf(parts[k], min, max));
                double rr = i == hovered ? 5 : 3.5;
                context.DrawEllipse(partBrush(k, parts[k].Value), new Pen(SurfaceBrush, 2), corners[i], rr, rr);
            }
        }

        // Beschriftungen nach Richtung ausgerichtet: rechts linksbündig, links rechtsbündig, oben und unten mittig.
        double step = 2 * Math.PI / count;
        for (int i = 0; i < count; i++)
        {
            FormattedText label = labels[i];
            double axis = Axis(i);
            Point at = new(center.X + Math.Cos(axis) * (radius + 10), center.Y + Math.Sin(axis) * (radius + 10));
            double cos = Math.Cos(axis);
            // Labels on the right half (cos above 0.2) start at the anchor, labels on the left end
            // at it, and labels near the vertical axis are centered. The sine term moves upper
            // labels up and lower ones down.
            double x = cos > 0.2 ? at.X : cos < -0.2 ? at.X - Math.Min(label.Width, labelW) : at.X - label.Width / 2;
            double y = at.Y - label.Height / 2 + Math.Sin(axis) * label.Height / 2;
            using (context.PushClip(new Rect(x, y, labelW, label.Height)))
                context.DrawText(i == hovered ? text(points[i].Label, isMulti ? TextBrush : BarBrush, 11, FontWeight.SemiBold) : label, new Point(x, y));
            double a = axis;
            // Hit area: the angular sector within half an axis step of this axis, out to 40 beyond
            // the radius so the label is included. IEEERemainder wraps the angle difference into
            // [-π, π].
            hitAreas.Add((p =>
            {
                double dx = p.X - center.X, dy = p.Y - center.Y;
                if (dx * dx + dy * dy > (radius + 40) * (radius + 40)) return false;
                return Math.Abs(Math.IEEERemainder(Math.Atan2(dy, dx) - a, 2 * Math.PI)) <= step / 2;
            }, i));
        }
    }

    /// <summary>
    /// Plots each group at (Value, Y), with the bubble area growing with the battle count. Groups
    /// missing either value are left out, but keep their original index for hover and click.
    /// </summary>
    private void renderScatter(DrawingContext context, IReadOnlyList<StatPoint> points)
    {
        var plotted = points.Select((p, i) => (P: p, I: i)).Where(x => has(x.P.Value) && has(x.P.Y)).ToList();
        if (plotted.Count == 0)
        {
            FormattedText placeholder = text(Tr.L("Keine Gruppen mit beiden Kennzahlen"), MutedBrush, 14);
            context.DrawText(placeholder, new Point((Bounds.Width - placeholder.Width) / 2, 40));
            return;
        }
        // Der Schnitt beider Achsen liegt immer im Bild.
        double baseX = Values == ValueMode.Absolute ? Overall : baseline;
        double baseY = Values == ValueMode.Absolute ? OverallY : baseline;
        var (minX, maxX) = scatterRange(plotted.Select(s => s.P.Value).Append(baseX), Metric);
        var (minY, maxY) = scatterRange(plotted.Select(s => s.P.Y).Append(baseY), MetricY);

        // Die Achsenzahlen werden zuerst gemessen, danach richtet sich der linke Rand.
        var axisLabels = ticks(minY, maxY).Select(t => (Value: t,
            Label: text(axisLabel(t, MetricY), MutedBrush, 11))).ToList();
        // The left margin is measured from the widest Y tick label. The bottom keeps room for X
        // tick labels and the X axis title.
        double left = Pad + axisLabels.Max(t => t.Label.Width) + Pad, right = Bounds.Width - Pad - Pad;
        double top = 28, bottom = Bounds.Height - Pad - 36;
        // Below 80 units in either direction nothing is drawn.
        if (right - left < 80 || bottom - top < 80) return;

        if (!string.IsNullOrEmpty(AxisTitleY))
            context.DrawText(text(AxisTitleY, MutedBrush, 11), new Point(Pad, 6));
        if (!string.IsNullOrEmpty(AxisTitle))
        {
            FormattedText label = text(AxisTitle, MutedBrush, 11);
            context.DrawText(label, new Point(right - label.Width, Bounds.Height - Pad - label.Height));
        }

        double Y(double v) => bottom - (v - minY) / (maxY - minY) * (bottom - top);
        double X(double v) => left + (v - minX) / (maxX - minX) * (right - left);

        var grid = new Pen(GridBrush);
        // Auf halbe Pixel gerundet, damit die Linien scharf bleiben.
        foreach (var (tick, label) in axisLabels)
        {
            double y = Math.Round(Y(tick)) + 0.5;
            context.DrawLine(grid, new Point(left, y), new Point(right, y));
            context.DrawText(label, new Point(left - 6 - label.Width, y - label.Height / 2));
        }
        // Waagerechte Achsenzahlen, die sich überschneiden würden, entfallen.
        double lastLabelRight = double.NegativeInfinity;
        foreach (double tick in ticks(minX, maxX))
        {
            double x = Math.Round(X(tick)) + 0.5;
            context.DrawLine(grid, new Point(x, top), new Point(x, bottom));
            var label = text(axisLabel(tick, Metric), MutedBrush, 11);
            double lx = x - label.Width / 2;
            if (lx >= lastLabelRight + 8)
            {
                context.DrawText(label, new Point(lx, bottom + 4));
                lastLabelRight = lx + label.Width;
            }
        }

        // Der Schnitt nach jeder Achse als gestrichelte Linie.
        var reference = new Pen(TextBrush, 1, ReferenceDash);
        if (has(baseX) && baseX >= minX && baseX <= maxX)
        {
            double x = Math.Round(X(baseX)) + 0.5;
            context.DrawLine(reference, new Point(x, top), new Point(x, bottom));
        }
        if (has(baseY) && baseY >= minY && baseY <= maxY)
        {
            double y = Math.Round(Y(baseY)) + 0.5;
            context.DrawLine(reference, new Point(left, y), new Point(right, y));
            // Only the horizontal reference line gets a label, at its right end on a
            // surface-colored plate.
            var mark = text(Tr.L("Schnitt"), TextBrush, 10);
            context.FillRectangle(SurfaceBrush, new Rect(right - mark.Width - 3, y - mark.Height - 1, mark.Width + 6, mark.Height), 2);
            context.DrawText(mark, new Point(right - mark.Width, y - mark.Height - 1));
        }

        // At least 1, so groups with no battles do not divide by zero.
        int most = Math.Max(1, plotted.Max(s => s.P.Battles));
        // Die Fläche der Blase folgt der Zahl der Gefechte.
        double Radius(StatPoint p) => 3 + 11 * Math.Sqrt((double)p.Battles / most);
        IBrush fill = BarBrush is ISolidColorBrush solid ? new SolidColorBrush(solid.Color, 0.6) : BarBrush;
        var ring = new Pen(SurfaceBrush, 1.5);
        // Große zuerst, kleine liegen darüber.
        var paint = plotted.OrderByDescending(s => s.P.Battles);
        foreach (var (p, i) in paint)
        {
            Point c = new(X(p.Value), Y(p.Y));
            double r = Radius(p);
            context.DrawEllipse(i == hovered ? BarBrush : fill, i == hovered ? new Pen(TextBrush, 2) : ring, c, r, r);
        }
        // Trefferflächen in umgekehrter Reihenfolge, die oben liegende Blase gewinnt.
        foreach (var (p, i) in paint.Reverse())
        {
            Point c = new(X(p.Value), Y(p.Y));
            double r = Math.Max(Radius(p), 6) + 2;
            hitAreas.Add((m => (m.X - c.X) * (m.X - c.X) + (m.Y - c.Y) * (m.Y - c.Y) <= r * r, i));
        }

        // Namen an den größten Punkten und am Punkt unter dem Mauszeiger, überlappende entfallen.
        var placed = new List<Rect>();
        // Labels the ScatterLabels largest groups plus the hovered one. A label overlapping an
        // already placed one is skipped unless it belongs to the hovered group.
        foreach (var (p, i) in paint.Take(ScatterLabels).Concat(paint.Where(s => s.I == hovered)))
        {
            var label = text(p.Label, i == hovered ? TextBrush : MutedBrush, 11);
            Point c = new(X(p.Value), Y(p.Y));
            double r = Radius(p);
            Rect box = new(c.X + r + 3, c.Y - label.Height / 2, label.Width, label.Height);
            // Am rechten Rand links vom Punkt.
            if (box.Right > right) box = new Rect(c.X - r - 3 - label.Width, box.Y, label.Width, label.Height);
            if (placed.Any(t => t.Intersects(box)) && i != hovered) continue;
            placed.Add(box);
            context.DrawText(label, box.Position);
        }
    }

    /// <summary>Wertebereich mit etwas Luft, auf schöne Schritte gerundet.</summary>
    private (double Min, double Max) scatterRange(IEnumerable<double> values, StatMetric metric)
    {
        // Precondition: at least one finite value, because Min and Max throw on an empty list.
        // renderScatter makes sure a point is plotted before calling this.
        var finite = values.Where(has).ToList();
        double min = finite.Min(), max = finite.Max();
        // The padding is 8 % of the span, or 1 % of |max| when that is larger, plus a tiny term so
        // it is never zero. Example: values 40 to 60 give pad 1.6 and a range of 38.4 to 61.6
        // before rounding.
        double pad = Math.Max((max - min) * 0.08, Math.Abs(max) * 0.01 + 1e-9);
        min -= pad;
        max += pad;
        double step = niceStep((max - min) / 5) / 2;
        // Rounded outward to half a nice step. The returned top is kept above the bottom.
        double top = Math.Ceiling(max / step) * step, bottom = Math.Floor(min / step) * step;
        if (StatsEngine.IsPercent(metric) && Values == ValueMode.Absolute) { bottom = Math.Max(bottom, 0); top = Math.Min(top, 100); }
        return (bottom, Math.Max(top, bottom + 1e-6));
    }

    /// <summary>Zahl der senkrechten Kennzahl.</summary>
    private string formatY(double value) => StatsEngine.FormatValue(MetricY, value, Values);

    /// <summary>Säulen- und Liniendiagramm mit senkrechter Wertachse.</summary>
    private void renderVertical(DrawingContext context, IReadOnlyList<StatPoint> points, bool line)
    {
        // A line chart in absolute mode is not forced to include the baseline, so it uses the
        // height for the data. Columns and relative modes always include it.
        var (min, max) = domain(points, includeBaseline: !line || Values != ValueMode.Absolute);
        var labels = ticks(min, max).Select(t => (Value: t,
            Label: text(axisLabel(t), MutedBrush, 11))).ToList();
        // The left margin is as wide as the widest tick label. Each group gets an equal slot
        // across the remaining width.
        double left = Pad + labels.Max(t => t.Label.Width) + Pad, right = Bounds.Width - Pad;
        double top = RowHeight + titleSpace;
        var nameLabels = points.Select(p => text(p.Label,
            has(p.Value) || (p.Parts is not null && p.Parts.Any(part => has(part.Value))) ? TextBrush : MutedBrush, 11)).ToList();
        double slot = (right - left) / points.Count;
        // Names are slanted when the widest one does not fit its slot minus 4. The slanted name
        // area is then about three quarters of that width plus one font size, capped at 130.
        bool slanted = nameLabels.Max(l => l.Width) > slot - 4;
        double nameSpace = slanted ? Math.Min(130, nameLabels.Max(l => l.Width) * 0.75 + FontSize) : RowHeight - 4;
        double bottom = Bounds.Height - Pad - nameSpace;
        // Below 60 units of plot height, or slots under one unit, nothing is drawn.
        if (bottom - top < 60 || slot < 1) return;

        double Y(double v) => bottom - (v - min) / (max - min) * (bottom - top);

        drawAxisTitle(context);
        var grid = new Pen(GridBrush);
        foreach (var (tick, label) in labels)
        {
            double y = Math.Round(Y(tick)) + 0.5;
            context.DrawLine(grid, new Point(left, y), new Point(right, y));
            context.DrawText(label, new Point(left - 6 - label.Width, y - label.Height / 2));
        }

        // With slanted names only every step-th group is labeled, so labels stay about 22 units
        // apart. Example: slot 8 gives step ceil(22 / 8) = 3.
        int step = slanted ? Math.Max(1, (int)Math.Ceiling((RowHeight - 4) / slot)) : 1;
        // The baseline is clamped into the range, so columns always start at a visible edge.
        double baseY = Y(Math.Clamp(baseline, min, max));
        // One list of screen points per series. A null entry marks a missing value and breaks the
        // line there.
        var lines = Enumerable.Range(0, seriesCount).Select(_ => new List<(Point Point, StatPart Part)?>()).ToList();

        for (int i = 0; i < points.Count; i++)
        {
            StatPoint point = points[i];
            var parts = partsOf(point);
            double center = left + slot * (i + 0.5);
            addHit(new Rect(left + slot * i, top, slot, bottom - top), i);
            if (i == hovered)
                context.FillRectangle(AppColors.RowHover, new Rect(left + slot * i, top, slot, bottom - top));

            if (line)
            {
                for (int k = 0; k < parts.Count && k < lines.Count; k++)
                    lines[k].Add(has(parts[k].Value) ? (new Point(center, Y(parts[k].Value)), parts[k]) : null);
            }
            else if (isStacked)
            {
                // Die Stücke stehen aufeinander, mit einer Fuge von 2 px, nicht über dem letzten.
                double width = Math.Max(1, Math.Min(24, slot * 0.7));
                double at = baseY;
                int last = Enumerable.Range(0, parts.Count).LastOrDefault(k => parts[k].Value > 0, -1);
                for (int k = 0; k < parts.Count; k++)
                {
                    if (parts[k].Value <= 0) continue;
                    double edge = Y(baseline + sumUpTo(parts, k)), height = at - edge - (k == last ? 0 : 2);
                    if (height > 0.5)
                    {
                        context.FillRectangle(seriesBrush(k),
                            new Rect(center - width / 2, at - height, width, height), k == last ? 2 : 0);
                        addPartHit(new Rect(center - slot / 2, at - height, slot, height), i, k);
                    }
                    at = edge;
                }
                if (has(point.Value))
                {
                    var total = text(format(point.Value), TextBrush, 11);
                    // The total is drawn above the stack only when it fits in the slot.
                    if (total.Width < slot - 2)
                        context.DrawText(total, new Point(center - total.Width / 2, Y(point.Value) - total.Height - 1));
                }
            }
            else
            {
                // Säulen von der Nulllinie, Teilwerte nebeneinander.
                double barWidth = isMulti ? 24 : 48;
                // Side-by-side columns share 70 % (one series) or 80 % (several) of the slot,
                // minus 2-unit gaps. Each is at most 48 (one series) or 24 (several) and at least
                // 1 wide.
                double single = Math.Max(1, Math.Min(barWidth, (slot * (isMulti ? 0.8 : 0.7) - (parts.Count - 1) * 2) / parts.Count));
                double start = center - (parts.Count * single + (parts.Count - 1) * 2) / 2;
                for (int k = 0; k < parts.Count; k++)
                {
                    StatPart part = parts[k];
                    if (!has(part.Value)) continue;
                    double y = Y(part.Value);
                    double barLeft = start + k * (single + 2);
                    // The part's hit band covers the full plot height in its column's width.
                    addPartHit(new Rect(barLeft - 1, top, single + 2, bottom - top), i, k);
                    // far is the end of the column away from the baseline, extended to the whisker
                    // end, where the value label goes.
                    double far = y < baseY ? Math.Min(baseY, y) : Math.Max(baseY, y);
                    // Breite Intervalle blassen die Säule aus.
                    using (context.PushOpacity(opacityOf(part, min, max)))
                    {
                        context.FillRectangle(partBrush(k, part.Value),
                            new Rect(barLeft, Math.Min(baseY, y), single, Math.Max(1, Math.Abs(y - baseY))), 2);
                        if (hasInterval(part) && showWhiskers)
                        {
                            // Fehlerbalken an der Säulenmitte.
                            double mid = Math.Round(barLeft + single / 2) + 0.5;
                            drawWhisker(context, new Point(mid, Y(clamp(part.High, min, max))),
                                new Point(mid, Y(clamp(part.Low, min, max))), horizontal: false);
                            far = y < baseY ? Math.Min(far, Y(clamp(part.High, min, max))) : Math.Max(far, Y(clamp(part.Low, min, max)));
                        }
                    }
                    // Zahlen nur bei höchstens zwei Reihen und nur, wenn sie über die Säule passen.
                    if (parts.Count <= 2)
                    {
                        var value = text(format(part.Value), TextBrush, isMulti ? 10 : 11);
                        if (value.Width < (isMulti ? single + 8 : slot - 2))
                        {
                            // Labels go above the column top, except for values under the
                            // baseline, which go below the column but stay above the plot bottom.
                            double vy = y < baseY || part.Value >= baseline ? far - value.Height - 1 : Math.Min(far + 1, bottom - value.Height - 1);
                            // The label is drawn only while it stays within one text height of the
                            // plot area.
                            if (vy >= top - value.Height && vy + value.Height <= bottom + value.Height)
                                context.DrawText(value, new Point(barLeft + single / 2 - value.Width / 2, vy));
                        }
                    }
                }
            }
            if (i % step == 0)
            {
                FormattedText name = nameLabels[i];
                if (slanted)
                {
                    // Moves the name left by its own width so it ends at the anchor, rotates it
                    // 45° so it rises to the right, and places its end just below the slot center.
                    using (context.PushTransform(
                        Matrix.CreateTranslation(-name.Width, 0) * Matrix.CreateRotation(-Math.PI / 4) *
                        Matrix.CreateTranslation(center + 4, bottom + 6)))
                        context.DrawText(name, new Point(0, 0));
                }
                else context.DrawText(name, new Point(center - name.Width / 2, bottom + 4));
            }
        }

        // Linien über dem Hintergrund der Gruppen.
        if (line)
            drawLines(context, lines, points.Count, Y, min, max);

        drawReferenceLinesHorizontal(context, Y, left, right);
    }

    /// <summary>Linien je Reihe; bei vielen Punkten statt Whiskern ein 95-%-Band.</summary>
    private void drawLines(DrawingContext context, List<List<(Point Point, StatPart Part)?>> lines,
                           int count, Func<double, double> y, double min, double max)
    {
        // Smaller markers above 60 points. Above 120 points only the hovered marker is drawn and
        // the line gets thinner.
        double radius = count > 60 ? 2 : 3.5;
        // When whiskers would be too dense, each series gets a shaded 95 % band instead.
        bool band = !showWhiskers;
        bool markEach = count <= 120;

        if (band)
            for (int k = 0; k < lines.Count; k++)
                drawBand(context, lines[k], y, min, max, seriesBrush(k));
        for (int k = 0; k < lines.Count; k++)
        {
            IBrush series = seriesBrush(k);
            var pen = new Pen(series, count > 120 ? 1.5 : 2, null, PenLineCap.Round, PenLineJoin.Round);
            (Point Point, StatPart Part)? previous = null;
            foreach (var tip in lines[k])
            {
                // A segment joins only two consecutive present values. A null entry leaves a gap.
                if (tip is { } current && previous is { } last)
                    context.DrawLine(pen, last.Point, current.Point);
                previous = tip;
            }
            bool whisker = showWhiskers;
            for (int i = 0; i < lines[k].Count; i++)
            {
                (Point Point, StatPart Part)? tip = lines[k][i];
                if (tip is null) continue;
                var (point, part) = tip.Value;
                if (!markEach && i != hovered) continue;
                using var opacity = context.PushOpacity(opacityOf(part, min, max));
                double r = i == hovered ? radius + 1.5 : radius;
                // Versetzt je Reihe, damit sich die Whisker mehrerer Reihen nicht decken.
                if (whisker && hasInterval(part))
                {
                    // With several series, whiskers are spread 3 units apart around the point.
                    // Example: two series sit at -1.5 and +1.5.
                    double offset = Math.Round(point.X) + 0.5 + (lines.Count > 1 ? (k - (lines.Count - 1) / 2.0) * 3 : 0);
                    drawWhisker(context, new Point(offset, y(clamp(part.High, min, max))),
                        new Point(offset, y(clamp(part.Low, min, max))), horizontal: false);
                }
                context.DrawEllipse(series, new Pen(SurfaceBrush, 2), point, r, r);
            }
        }
    }

    /// <summary>95-%-Bereich als durchgehende Fläche, unterbrochen wo ein Intervall fehlt.</summary>
    private static void drawBand(DrawingContext context, List<(Point Point, StatPart Part)?> line,
                                 Func<double, double> y, double min, double max, IBrush brush)
    {
        // Only solid brushes get an 18 % fill. Other brushes fill opaque.
        IBrush fill = brush is ISolidColorBrush s ? new SolidColorBrush(s.Color, 0.18) : brush;
        var run = new List<(double X, double Low, double High)>();
        // Closes the current run of consecutive intervals as one polygon, along the highs left to
        // right and back along the lows. Runs of fewer than two points are dropped.
        void flush()
        {
            if (run.Count >= 2)
            {
                StreamGeometry geometry = new();
                using (StreamGeometryContext sink = geometry.Open())
                {
                    sink.BeginFigure(new Point(run[0].X, run[0].High), true);
                    foreach (var (x, _, high) in run.Skip(1)) sink.LineTo(new Point(x, high));
                    for (int i = run.Count - 1; i >= 0; i--) sink.LineTo(new Point(run[i].X, run[i].Low));
                    sink.EndFigure(true);
                }
                context.DrawGeometry(fill, null, geometry);
            }
            run.Clear();
        }

        foreach ((Point Point, StatPart Part)? tip in line)
        {
            if (tip is { Part: var part } && hasInterval(part))
                run.Add((tip.Value.Point.X, y(clamp(part.Low, min, max)), y(clamp(part.High, min, max))));
            else flush();
        }
        // Closes the last run after the loop.
        flush();
    }

    /// <summary>Waagerechte Bezugslinien, beschriftet am rechten Rand.</summary>
    private void drawReferenceLinesHorizontal(DrawingContext context, Func<double, double> y, double left, double right)
    {
        // Von oben nach unten; eine Beschriftung, die die vorige überdecken würde, entfällt.
        double lastTop = double.PositiveInfinity;
        // Sorted by descending value, so labels are placed from the top of the chart down. Each
        // label sits just above its line at the right end.
        foreach (var (value, brush, label) in referenceLines().OrderByDescending(r => r.Value))
        {
            double py = Math.Round(y(value)) + 0.5;
            context.DrawLine(new Pen(brush, 1, ReferenceDash), new Point(left, py), new Point(right, py));
            var text = this.text(label, brush, 10);
            double ty = py - text.Height - 1;
            // A label reaching within 2 units of the previous label's top is skipped. Its line is
            // still drawn.
            if (ty + text.Height >= lastTop - 2) continue;
            context.FillRectangle(SurfaceBrush, new Rect(right - text.Width - 3, ty, text.Width + 6, text.Height), 2);
            context.DrawText(text, new Point(right - text.Width, ty));
            lastTop = ty;
        }
    }
}
