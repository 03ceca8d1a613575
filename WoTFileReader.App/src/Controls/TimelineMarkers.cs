/*
 * Draws a strip of battle events against the battle's duration and turns clicks into a new
 * playhead time. Render maps each event time to x with a 10 px inset on both sides, and
 * OnPointerPressed inverts that same mapping, so the two must keep identical inset and width
 * formulas. Markers and Movement must both be set and Duration positive before anything but the
 * transparent hit fill is drawn. Movement supplies the recorder and each vehicle's team, which
 * decide the colours of hits and dots. Time is bound two-way but is not among the render-affecting
 * properties, so moving the playhead does not redraw the strip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Timeline event markers: a thick stroke for camera switches, crosses for
/// hits, dots for other events (own or enemy) and diamonds for map events.
/// Clicking the control moves the playhead.
/// </summary>
public class TimelineMarkers : Control
{
    public static readonly StyledProperty<IReadOnlyList<ReplayEvent>?> MarkersProperty =
        AvaloniaProperty.Register<TimelineMarkers, IReadOnlyList<ReplayEvent>?>(nameof(Markers));

    public static readonly StyledProperty<ReplayMovement?> MovementProperty =
        AvaloniaProperty.Register<TimelineMarkers, ReplayMovement?>(nameof(Movement));

    public static readonly StyledProperty<double> DurationProperty =
        AvaloniaProperty.Register<TimelineMarkers, double>(nameof(Duration), 1);

    public static readonly StyledProperty<double> TimeProperty =
        AvaloniaProperty.Register<TimelineMarkers, double>(nameof(Time), 0,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<IReadOnlyList<MapEventMark>?> MapEventsProperty =
        AvaloniaProperty.Register<TimelineMarkers, IReadOnlyList<MapEventMark>?>(nameof(MapEvents));

    public IReadOnlyList<ReplayEvent>? Markers
    {
        get => GetValue(MarkersProperty);
        set => SetValue(MarkersProperty, value);
    }

    public ReplayMovement? Movement
    {
        get => GetValue(MovementProperty);
        set => SetValue(MovementProperty, value);
    }

    public double Duration
    {
        get => GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public IReadOnlyList<MapEventMark>? MapEvents
    {
        get => GetValue(MapEventsProperty);
        set => SetValue(MapEventsProperty, value);
    }

    public double Time
    {
        get => GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    static TimelineMarkers()
    {
        AffectsRender<TimelineMarkers>(MarkersProperty, MovementProperty, DurationProperty, MapEventsProperty);
    }

    protected override Size MeasureOverride(Size availableSize) => new(0, 14);

    public override void Render(DrawingContext context)
    {
        // An invisible fill makes the whole control a hit target, not just the marks.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var markers = Markers;
        var movement = Movement;
        if (markers is null || movement is null || Duration <= 0)
            return;

        // The first vehicle flagged as recorder is used; with none, every dot is drawn as not own
        // and every hit gets the ally colour.
        var recorder = movement.Vehicles.FirstOrDefault(v => v.IsRecorder);
        // ToDictionary throws on a repeated EntityId, so each vehicle in Movement must have a
        // distinct id.
        var teamByEntity = movement.Vehicles.ToDictionary(v => v.EntityId, v => v.Team);
        const double inset = 10;
        // Drawable width excludes both insets; the floor of 1 keeps the mapping finite when the
        // control is 20 px wide or less.
        double width = Math.Max(1, Bounds.Width - 2 * inset);

        foreach (var marker in markers)
        {
            // Example: Bounds.Width 620, Duration 600, Time 300 gives width 600 and x = 10 + 0.5 ×
            // 600 = 310.
            double x = inset + marker.Time / Duration * width;
            if (marker.Kind == ReplayEventKind.Damage)
            {
                // A hit whose target is on the recorder's team takes the enemy colour; a target
                // missing from Movement, or no recorder, falls to the ally colour.
                var hitPen = new Pen(
                    teamByEntity.TryGetValue(marker.Target, out int t) && recorder is not null && t == recorder.Team
                        ? AppColors.MarkerEnemy
                        : AppColors.MarkerAlly, 2);
                // Two 8 px diagonals from y 1 to 9 form the cross centred on x.
                context.DrawLine(hitPen, new Point(x - 4, 1), new Point(x + 4, 9));
                context.DrawLine(hitPen, new Point(x - 4, 9), new Point(x + 4, 1));
                continue;
            }

            // Non-damage events are dots at y 11, below the crosses, coloured by whether the
            // recorder caused them.
            bool own = recorder is not null && marker.Source == recorder.EntityId;
            context.DrawEllipse(own ? AppColors.MarkerOwn : AppColors.MarkerEnemy, null,
                new Point(x, 11), 2.5, 2.5);
        }

        var mapEvents = MapEvents;
        if (mapEvents is { Count: > 0 })
        {
            var pen = new Pen(AppColors.Text, 1.5);
            foreach (var mark in mapEvents)
            {
                double x = inset + mark.Time / Duration * width;
                // Map-event diamonds share the inset mapping, so they line up with the event marks
                // above.
                context.DrawGeometry(null, pen, MapEventShape.Diamond(new Point(x, 6), 5, 6));
            }
        }
    }

    // Click the ruler to move the playhead.
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        const double inset = 10;
        double width = Math.Max(1, Bounds.Width - 2 * inset);
        double x = e.GetPosition(this).X;
        // Inverse of the Render mapping: with width 600 and Duration 600, a click at x 310 gives
        // (310 − 10) / 600 × 600 = 300. Clicks inside either inset clamp to 0 or Duration.
        Time = Math.Clamp((x - inset) / width * Duration, 0, Duration);
    }
}
