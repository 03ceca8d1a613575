/*
 * Builds stat panels in code: a bordered section whose header is bound to Title and whose item
 * list is bound to Lines, with each StatLine item drawn by a row factory. Normal and secondary
 * panels share BuildSectionPanel and differ only in the row builder they pass in. Every binding
 * resolves against the DataContext that Avalonia hands to the panel or to each row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    private static partial class StatPanelTemplates
    {
        public static Control BuildStatPanel() => BuildSectionPanel(BuildStatLineRow);

        public static Control BuildStatLineRow()
        {
            var label = new TextBlock
            {
                Classes = { "muted" },
                [!TextBlock.TextProperty] = new Binding("Label"),
                [!TextBlock.MarginProperty] = new Binding("Margin"),
            };

            var value = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Value"),
                [!TextBlock.ForegroundProperty] = new Binding("ValueBrush"),
                [!TextBlock.FontWeightProperty] = new Binding("Weight"),
            };
            // The label stays in the star column and takes the spare width, so the value in the
            // Auto column lines up at the right edge.
            Grid.SetColumn(value, 1);

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 3, 0, 3),
            };
            row.Children.Add(label);
            row.Children.Add(value);
            return row;
        }

        public static Control BuildSecondaryStatPanel() => BuildSectionPanel(BuildSecondaryStatLineRow);

        /// <summary>The row of a secondary panel: the same label and value, smaller and closer together.</summary>
        public static Control BuildSecondaryStatLineRow()
        {
            var row = BuildStatLineRow();
            // This replaces the 3-pixel vertical margin that BuildStatLineRow set, so secondary
            // rows sit closer together.
            row.Margin = new Thickness(0, 1, 0, 1);
            // FontSize is inherited, so setting it on the Grid reaches both TextBlocks, since
            // neither sets its own size.
            row.SetValue(TextBlock.FontSizeProperty, 12d);
            return row;
        }

        private static Control BuildSectionPanel(Func<Control> buildRow)
        {
            var header = new Border
            {
                Classes = { "panelHeader" },
                Child = new TextBlock
                {
                    Classes = { "section" },
                    [!TextBlock.TextProperty] = new Binding("Title"),
                },
            };

            var lines = new ItemsControl
            {
                Margin = new Thickness(10, 6, 10, 6),
                ItemTemplate = new FuncDataTemplate<StatLine>((_, _) => buildRow()),
                [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            };

            var content = new StackPanel();
            content.Children.Add(header);
            content.Children.Add(lines);

            return new Border
            {
                Classes = { "panel" },
                Margin = new Thickness(0, 0, 0, 8),
                Child = content,
            };
        }
    }
}
