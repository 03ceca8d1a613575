using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>One run on the tank timeline: a vehicle held for a stretch of the battle.</summary>
public sealed record TankSegment(double Start, double End, string Label, IBrush Color);

/// <summary>
/// Horizontal bar split into the vehicle runs of a battle: one rounded
/// segment per run in its own color, with its label inside when there is room.
/// </summary>
public class TankTimeline : Control
{
    public static readonly StyledProperty<IReadOnlyList<TankSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<TankTimeline, IReadOnlyList<TankSegment>?>(nameof(Segments));

    public static readonly StyledProperty<double> DurationProperty =
        AvaloniaProperty.Register<TankTimeline, double>(nameof(Duration), 1);

    public IReadOnlyList<TankSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public double Duration
    {
        get => GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    static TankTimeline()
    {
        AffectsRender<TankTimeline>(SegmentsProperty, DurationProperty);
    }

    private const double Gap = 2;

    /// <summary>
    /// Fixed 22 px height. Width 0 lets the layout stretch the bar.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 22);

    public override void Render(DrawingContext context)
    {
        var segments = Segments;
        // Draws nothing without segments or with a non-positive Duration, which also avoids
        // dividing by zero.
        if (segments is null || Duration <= 0)
            return;
        var label = new Typeface(TextElement.GetFontFamily(this));
        foreach (var segment in segments)
        {
            double x = segment.Start / Duration * Bounds.Width;
            // Gap trims each run's right end to separate it from its neighbour, and 2 px keeps
            // very short runs visible. E.g. Duration 600, width 300 and a run of 0..60 give x 0,
            // width 28.
            double width = Math.Max(2, (segment.End - segment.Start) / Duration * Bounds.Width - Gap);
            var rect = new Rect(x, 0, width, Bounds.Height);
            context.DrawRectangle(segment.Color, null, rect, 3, 3);
            var text = new FormattedText(segment.Label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, label, 11, Brushes.White);
            // The label is drawn only when it fits with 4 px padding on each side. Otherwise the
            // run stays unlabelled.
            if (text.Width + 8 <= width)
                context.DrawText(text, new Point(x + 4, (Bounds.Height - text.Height) / 2));
        }
    }
}
