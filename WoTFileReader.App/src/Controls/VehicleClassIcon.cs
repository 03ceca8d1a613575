/*
 * Draws one vehicle-class symbol centered in the control by passing the class string and fill
 * brush from two styled properties to VehicleSymbol.Draw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WoTFileReader.App.Controls
{
	/// <summary>
	/// Reusable colored vehicle-class icon.
	/// </summary>
	public sealed class VehicleClassIcon : Control
	{
		public static readonly StyledProperty<string> VehicleClassProperty =
			AvaloniaProperty.Register<VehicleClassIcon, string>(nameof(VehicleClass));

		public static readonly StyledProperty<IBrush?> FillProperty =
			AvaloniaProperty.Register<VehicleClassIcon, IBrush?>(nameof(Fill));

		public string VehicleClass { get => GetValue(VehicleClassProperty); set => SetValue(VehicleClassProperty, value); }
		public IBrush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

		static VehicleClassIcon()
		{
			// Either property changing invalidates the visual, so Render runs again.
			AffectsRender<VehicleClassIcon>(VehicleClassProperty, FillProperty);
		}

		public override void Render(DrawingContext context)
		{
			// Without a fill brush nothing is drawn.
			if (Fill is null)
				return;
			// Size is half the smaller side divided by 1.15; for 40x30 bounds that is 30/2/1.15 ≈
			// 13.04.
			VehicleSymbol.Draw(
				context,
				new Avalonia.Point(Bounds.Width / 2.0, Bounds.Height / 2.0),
				VehicleClass,
				Fill,
				outline: null,
				size: Math.Min(Bounds.Width, Bounds.Height) / 2.0 / 1.15,
				opacity: 1.0);
		}
	}
}
