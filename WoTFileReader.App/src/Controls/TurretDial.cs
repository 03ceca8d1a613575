/*
 * Interactive dial that shows and edits a turret yaw in compass degrees. Render draws the ring and
 * 45° ticks, a hull box, the traverse arc between YawMin and YawMax when they span less than 359°,
 * and a needle at TurretYaw. Pressing captures the pointer so that moves anywhere keep updating
 * the yaw until release; every update goes through setFromPointer, which turns the pointer offset
 * from the centre into degrees with the same convention as direction. TurretYaw binds two-way, so
 * dragging pushes the new angle back to its source.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace WoTFileReader.App.Controls;

/// <summary>
/// Setup dial: turret ring with a tick every 45°, a hull outline, an arc for
/// the traverse mode's horizontal limits and a yaw needle.
/// Drag anywhere to set the yaw.
/// </summary>
public class TurretDial : Control
{
	public static readonly StyledProperty<double> TurretYawProperty =
		AvaloniaProperty.Register<TurretDial, double>(nameof(TurretYaw), 0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly StyledProperty<double> YawMinProperty =
		AvaloniaProperty.Register<TurretDial, double>(nameof(YawMin), -180d);

	public static readonly StyledProperty<double> YawMaxProperty =
		AvaloniaProperty.Register<TurretDial, double>(nameof(YawMax), 180d);

	public static readonly StyledProperty<IBrush> RingBrushProperty =
		AvaloniaProperty.Register<TurretDial, IBrush>(nameof(RingBrush), Brushes.Gray);

	public static readonly StyledProperty<IBrush> GunBrushProperty =
		AvaloniaProperty.Register<TurretDial, IBrush>(nameof(GunBrush), Brushes.Orange);

	public double TurretYaw
	{
		get => GetValue(TurretYawProperty);
		set => SetValue(TurretYawProperty, value);
	}

	public double YawMin
	{
		get => GetValue(YawMinProperty);
		set => SetValue(YawMinProperty, value);
	}

	public double YawMax
	{
		get => GetValue(YawMaxProperty);
		set => SetValue(YawMaxProperty, value);
	}

	public IBrush RingBrush
	{
		get => GetValue(RingBrushProperty);
		set => SetValue(RingBrushProperty, value);
	}

	public IBrush GunBrush
	{
		get => GetValue(GunBrushProperty);
		set => SetValue(GunBrushProperty, value);
	}

	static TurretDial()
	{
		AffectsRender<TurretDial>(TurretYawProperty, YawMinProperty, YawMaxProperty,
			RingBrushProperty, GunBrushProperty);
	}

	public override void Render(DrawingContext context)
	{
		Point center = new(Bounds.Width / 2, Bounds.Height / 2);
		// Leaves 3 px for the ring stroke and arc; the floor of 1 keeps a tiny control drawable.
		double radius = Math.Max(1, Math.Min(Bounds.Width, Bounds.Height) / 2 - 3);

		// The transparent disk makes the whole dial, not just its strokes, respond to the pointer.
		context.DrawEllipse(Brushes.Transparent, null, center, radius, radius);
		// A span of 359° or more counts as full traverse: solid ring, no arc. Anything narrower
		// dashes the ring.
		bool traverseLimited = YawMax - YawMin < 359;
		Pen ringPen = new(RingBrush, 1,
			traverseLimited ? new DashStyle([2, 3], 0) : null);
		context.DrawEllipse(null, ringPen, center, radius, radius);
		for (int cardinal = 0; cardinal < 360; cardinal += 45)
		{
			var (dx, dy) = direction(cardinal);
			// Each tick runs from 5 px inside the ring out to it.
			context.DrawLine(new Pen(RingBrush, 1),
				new Point(center.X + dx * (radius - 5), center.Y + dy * (radius - 5)),
				new Point(center.X + dx * radius, center.Y + dy * radius));
		}

		// Traverse sector (hull-fixed), always from the smaller to the larger limit.
		if (traverseLimited)
		{
			var arc = new StreamGeometry();
			using (StreamGeometryContext geometryContext = arc.Open())
			{
				var (minX, minY) = direction(YawMin);
				var (maxX, maxY) = direction(YawMax);
				geometryContext.BeginFigure(
					new Point(center.X + minX * radius, center.Y + minY * radius), false);
				// The arc always runs clockwise from YawMin to YawMax; the large-arc flag picks
				// the long way round once the span passes 180°. Example: YawMin −90, YawMax 90
				// starts at the left edge and sweeps over the top to the right.
				geometryContext.ArcTo(
					new Point(center.X + maxX * radius, center.Y + maxY * radius),
					new Size(radius, radius), 0, YawMax - YawMin > 180,
					SweepDirection.Clockwise);
				geometryContext.EndFigure(false);
			}
			context.DrawGeometry(null, new Pen(GunBrush, 2.5), arc);
		}

		// Hull outline.
		double width = radius * 0.5, length = radius * 0.95;
		// Centred upright box 0.5 × 0.95 of the radius, standing for the hull the yaw is measured
		// against.
		context.DrawRectangle(null, new Pen(RingBrush, 1.5),
			new Rect(center.X - width / 2, center.Y - length / 2, width, length), 2, 2);

		// Yaw needle.
		var (nx, ny) = direction(TurretYaw);
		context.DrawLine(new Pen(GunBrush, 2.5) { LineCap = PenLineCap.Round },
			center, new Point(center.X + nx * radius * 0.85, center.Y + ny * radius * 0.85));
		context.DrawEllipse(GunBrush, null, center, 4, 4);
	}

	// Compass convention: north is 0°, i.e. straight up on screen.
	private static (double X, double Y) direction(double degrees)
	{
		double radians = degrees * Math.PI / 180;
		// Screen y grows downward, hence −cos: 0° gives (0, −1), straight up, and 90° gives (1,
		// 0), to the right.
		return (Math.Sin(radians), -Math.Cos(radians));
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		// Capture lets OnPointerMoved keep following the drag after the pointer leaves the dial.
		e.Pointer.Capture(this);
		setFromPointer(e.GetPosition(this));
		e.Handled = true;
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		// Only moves during a captured drag change the yaw; plain hovering does nothing.
		if (ReferenceEquals(e.Pointer.Captured, this))
			setFromPointer(e.GetPosition(this));
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		e.Pointer.Capture(null);
	}

	private void setFromPointer(Point position)
	{
		// Example: a pointer 10 px right of centre gives atan2(10, 0) = 90°, one 10 px below gives
		// atan2(0, −10) = 180°. The result lies in (−180, 180] and is not clamped to YawMin or
		// YawMax.
		double dx = position.X - Bounds.Width / 2, dy = position.Y - Bounds.Height / 2;
		// atan2(x, -y): 0° is straight up, clockwise towards +X (right/east).
		SetCurrentValue(TurretYawProperty, Math.Atan2(dx, -dy) * 180 / Math.PI);
	}
}
