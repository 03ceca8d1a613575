/*
 * Builds the controls that serve as templates for the statistics legend and metric table. It makes
 * a wrap panel to hold legend entries, a horizontal entry with a color swatch and a name, and a
 * five-column grid row for one metric. Every call returns new controls, and the swatch and text
 * blocks get their values from the item's data context through bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace WoTFileReader.App.Views;

public partial class StatisticsView : UserControl
{
    private static partial class TemplateBuilders
    {
        public static object BuildLegendPanel(IServiceProvider serviceProvider)
        {
            // A WrapPanel lets legend entries flow onto a new line when the row runs out of width.
            return new WrapPanel();
        }

        public static object BuildLegendItem(IServiceProvider serviceProvider)
        {
            // The 14 right margin separates one legend entry from the next, and the 6 spacing sits
            // between the swatch and its name.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
                Margin = new Thickness(0d, 2d, 14d, 2d)
            };

            // This is a 10x10 square with slightly rounded corners, and its fill comes from the
            // bound Brush.
            var swatch = new Border
            {
                Width = 10d,
                Height = 10d,
                CornerRadius = new CornerRadius(2d, 2d, 2d, 2d),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Bindings resolve by name against each item's data context, so renaming Brush,
            // Name, Metric, Summary, Min, Max or Delta breaks them without a compile error.
            swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
            panel.Children.Add(swatch);

            var label = new TextBlock
            {
                FontSize = 12d,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(label);

            return panel;
        }

        public static object BuildMetricRow(IServiceProvider serviceProvider)
        {
            // The 140, 110 and 80 columns are fixed widths, and the two star columns split what is
            // left equally. At 530 wide, each star column gets (530 - 330) / 2 = 100.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("140,*,*,110,80")
            };

            // No Grid.SetColumn call is made here, so Metric stays in column 0.
            var metric = new TextBlock();
            metric.Bind(TextBlock.TextProperty, new Binding("Metric"));
            grid.Children.Add(metric);

            // The ellipsis and the 8 right margin keep long text from running into the next
            // column.
            var summary = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0d, 0d, 8d, 0d)
            };
            Grid.SetColumn(summary, 1);
            summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
            grid.Children.Add(summary);

            var min = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0d, 0d, 8d, 0d)
            };
            Grid.SetColumn(min, 2);
            min.Bind(TextBlock.TextProperty, new Binding("Min"));
            grid.Children.Add(min);

            var max = new TextBlock();
            Grid.SetColumn(max, 3);
            max.Bind(TextBlock.TextProperty, new Binding("Max"));
            grid.Children.Add(max);

            // Right alignment lines up Delta values on the right edge of the 80-wide column.
            var delta = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(delta, 4);
            delta.Bind(TextBlock.TextProperty, new Binding("Delta"));
            grid.Children.Add(delta);

            return grid;
        }
    }
}
