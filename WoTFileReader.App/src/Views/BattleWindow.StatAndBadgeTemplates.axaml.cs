/*
 * Builds the battle window's stat rows and badges as Avalonia controls in code instead of markup.
 * Every control binds to properties by name on its data context: stat rows read Label, Margin,
 * Value, ValueBrush and Weight, and badges read Tooltip, Icon, HasIcon and Title.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views
{
    public partial class BattleWindow : Window
    {
        private static Control BuildStatRow()
        {
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 5, 0, 5)
            };
            // The resource observable updates the bottom divider brush whenever the WotBorder
            // resource changes.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("WotBorder"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            border.Child = grid;

            var label = new TextBlock();
            grid.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Classes.Add("muted");
            // The label's margin comes from the item, so each row can offset its label
            // differently.
            label.Bind(TextBlock.MarginProperty, new Binding("Margin"));

            var value = new TextBlock();
            grid.Children.Add(value);
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
            value.Bind(TextBlock.FontWeightProperty, new Binding("Weight"));

            return border;
        }

        private static Panel BuildBadgePanel()
        {
            // The WrapPanel moves badges to a new line when the row fills up, and each badge's
            // right and bottom margins space them out.
            return new WrapPanel();
        }

        private static Control BuildBadge()
        {
            var badge = new Panel();
            badge.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            // A transparent background, unlike none, makes the whole badge area hit-testable, so
            // the tooltip also shows over empty space.
            badge.Background = Brushes.Transparent;
            badge.Margin = new Thickness(0, 0, 6, 6);

            var icon = new Image();
            badge.Children.Add(icon);
            icon.Bind(Image.SourceProperty, new Binding("Icon"));
            icon.Width = 48;
            icon.Height = 48;
            // The icon and the title fallback share the panel and use opposite HasIcon bindings,
            // so only one of them is visible.
            icon.Bind(Image.IsVisibleProperty, new Binding("HasIcon"));

            var fallback = new TextBlock();
            badge.Children.Add(fallback);
            fallback.Bind(TextBlock.TextProperty, new Binding("Title"));
            fallback.Bind(TextBlock.IsVisibleProperty, new Binding("!HasIcon"));

            return badge;
        }

        private static IDataTemplate BuildInteractionRowTemplate()
        {
            // FuncDataTemplate<InteractionRow> matches only items of that type.
            return new FuncDataTemplate<InteractionRow>((row, scope) => BuildInteractionRow(null!));
        }
    }
}
