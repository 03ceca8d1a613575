/*
 * Builds a status panel in code, binding its text blocks and list by property name to whatever
 * data context they inherit: Title, Subtitle, Conditions and a Status collection. BuildStatusLine
 * renders each StatusLine in that collection as a row, with the label on the left and the value on
 * the right coloured by the item's Brush.
 */
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    /// <summary>
    /// The bindings name no source, so they resolve against the DataContext the returned panel
    /// receives where it is placed.
    /// </summary>
    private static Control BuildStatusSection()
    {
        var panel = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 4, 0, 8),
        };

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("gold");
        panel.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 12 };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Classes.Add("muted");
        panel.Children.Add(subtitle);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
        };
        summary.Bind(TextBlock.TextProperty, new Binding("Conditions"));
        panel.Children.Add(summary);

        // The template ignores both of its arguments, and each row binds Label, Value and Brush
        // through the item it gets as DataContext.
        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StatusLine>((_, _) => BuildStatusLine()),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Status"));
        panel.Children.Add(lines);

        return panel;
    }

    private static Control BuildStatusLine()
    {
        // The "*,Auto" layout gives the label the leftover width, while the value column sizes to
        // its text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        grid.Children.Add(label);

        var value = new TextBlock();
        // Column 1 is the Auto column, and the label stays in column 0 by default.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
        grid.Children.Add(value);

        return grid;
    }
}
