namespace WoTFileReader.App.Views
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using global::Avalonia;
	using global::Avalonia.Controls;
	using global::Avalonia.Controls.Primitives;
	using global::Avalonia.Controls.Shapes;
	using global::Avalonia.Controls.Templates;
	using global::Avalonia.Data;
	using global::Avalonia.Interactivity;
	using global::Avalonia.Layout;
	using global::Avalonia.Markup.Xaml;
	using global::Avalonia.Media;
	using global::Avalonia.Styling;
	using global::WoTFileReader.App.Controls;
	using global::WoTFileReader.App.ViewModels;
	using global::WoTFileReader.Statistics;
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator", "12.0.8.0")]
	[System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "Trimming is disabled.")]
	[System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Avalonia supports non-AOT deployment.")]
	partial class StatisticsView : global::Avalonia.Controls.UserControl
	{
		private Control BuildChartPanel()
		{
			var panel = new Border { Margin = new Thickness(0, 0, 6, 0) };
			panel.Classes.Add("panel");

			var dock = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };
			panel.Child = dock;

			var header = new Panel { Margin = new Thickness(0, 0, 0, 10) };
			DockPanel.SetDock(header, Dock.Top);
			dock.Children.Add(header);

			var headerText = new StackPanel { Spacing = 2 };
			headerText.Classes.Add("chartHeader");
			header.Children.Add(headerText);

			var title = new TextBlock
			{
				FontSize = 18,
				FontWeight = FontWeight.SemiBold,
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0, 0, 76, 0)
			};
			title.Bind(TextBlock.TextProperty, new Binding("Title"));
			title.SetValue(TextBlock.ForegroundProperty, FindStaticResource("WotTitle"));
			headerText.Children.Add(title);

			var subtitle = new TextBlock
			{
				FontSize = 13,
				TextWrapping = TextWrapping.Wrap
			};
			subtitle.Bind(TextBlock.TextProperty, new Binding("Summary"));
			headerText.Children.Add(subtitle);

			var legend = new ItemsControl
			{
				Margin = new Thickness(0, 6, 0, 0),
				ItemsPanel = new FuncTemplate<Panel>(() => (Panel)TemplateBuilders.BuildLegendPanel(null!)),
				ItemTemplate = new FuncDataTemplate<LegendItem>((_, _) => (Control)TemplateBuilders.BuildLegendItem(null!))
			};
			legend.Bind(ItemsControl.ItemsSourceProperty, new Binding("Legend"));
			legend.Bind(Visual.IsVisibleProperty, new Binding("HasLegend"));
			headerText.Children.Add(legend);

			var exportBar = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top
			};
			exportBar.Classes.Add("chartExport");

			var buttonStyle = new Style(x => x.OfType<Button>());
			buttonStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 4, 7, 4)));
			exportBar.Styles.Add(buttonStyle);

			var iconStyle = new Style(x => x.OfType<Path>());
			iconStyle.Setters.Add(new Setter(Layoutable.WidthProperty, 16d));
			iconStyle.Setters.Add(new Setter(Layoutable.HeightProperty, 16d));
			iconStyle.Setters.Add(new Setter(Shape.StretchProperty, Stretch.Uniform));
			iconStyle.Setters.Add(new Setter(Shape.StrokeThicknessProperty, 1.8));
			iconStyle.Setters.Add(new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round));
			iconStyle.Setters.Add(new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round));
			exportBar.Styles.Add(iconStyle);

			exportBar.Children.Add(CreateExportButton(
				"M8,8 H20 V20 H8 Z M4,16 V4 H16",
				"Diagramm als Bild in die Zwischenablage (zum Einfügen in Discord)",
				CopyChartImage_Click));
			exportBar.Children.Add(CreateExportButton(
				"M12,3 V15 M7,10 L12,15 L17,10 M4,19 H20",
				"Diagramm als Bild speichern",
				SaveChartImage_Click));
			header.Children.Add(exportBar);

			dock.Children.Add(CreateChart());

			return panel;
		}

		private static Button CreateExportButton(string geometry, string tip, EventHandler<RoutedEventArgs> onClick)
		{
			var button = new Button();
			button.Click += onClick;
			SetTranslatedTip(button, tip);

			var icon = new Path { Data = Geometry.Parse(geometry) };
			icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
			});
			button.Content = icon;
			return button;
		}

		private StatChart CreateChart()
		{
			var chart = new StatChart();
			chart.GroupClicked += Chart_GroupClicked;
			chart.Bind(StatChart.KindProperty, new Binding("Kind"));
			chart.Bind(StatChart.PointsProperty, new Binding("Points"));
			chart.Bind(StatChart.MetricProperty, new Binding("Metric"));
			chart.Bind(StatChart.ScaleMaxProperty, new Binding("ScaleMax"));
			chart.Bind(StatChart.SeriesProperty, new Binding("Series"));
			chart.Bind(StatChart.LayoutProperty, new Binding("Layout"));
			chart.Bind(StatChart.SeriesBrushesProperty, new Binding("SeriesBrushes"));
			chart.SetValue(StatChart.BarBrushProperty, FindStaticResource("WotGold"));
			chart.SetValue(StatChart.NegativeBrushProperty, FindStaticResource("WotLoss"));
			chart.SetValue(StatChart.TextBrushProperty, FindStaticResource("WotText"));
			chart.SetValue(StatChart.MutedBrushProperty, FindStaticResource("WotMuted"));
			chart.SetValue(StatChart.GridBrushProperty, FindStaticResource("WotBorder"));
			chart.SetValue(StatChart.TipBackgroundProperty, FindStaticResource("WotPanelHeader"));
			chart.SetValue(StatChart.SurfaceBrushProperty, FindStaticResource("WotPanel"));
			chart.Bind(StatChart.ValuesProperty, new Binding("Values"));
			chart.Bind(StatChart.OverallProperty, new Binding("Overall"));
			chart.Bind(StatChart.CompareOverallProperty, new Binding("CompareOverall"));
			chart.Bind(StatChart.AxisTitleProperty, new Binding("AxisTitle"));
			chart.Bind(StatChart.MetricYProperty, new Binding("MetricY"));
			chart.Bind(StatChart.OverallYProperty, new Binding("OverallY"));
			chart.Bind(StatChart.AxisTitleYProperty, new Binding("AxisTitleY"));
			return chart;
		}

		private static void SetTranslatedTip(Control control, string text)
		{
			var tip = new TrExtension(text).ProvideValue(null!);
			if (tip is BindingBase binding)
				control.Bind(ToolTip.TipProperty, binding);
			else
				ToolTip.SetTip(control, tip);
		}

		private object? FindStaticResource(string key)
		{
			if (this.TryFindResource(key, out var value))
				return value;
			if (Application.Current is { } app && app.TryFindResource(key, out value))
				return value;
			return null;
		}
	}
}
