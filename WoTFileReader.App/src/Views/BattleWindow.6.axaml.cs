/*
 * Builds the header for one battle summary tab in code rather than XAML: a top-bordered,
 * seven-column grid whose cells bind to properties of a BattleSummaryTabItem. The bindings name no
 * source, so their values come from whatever DataContext the returned control inherits. A small
 * square with bound colour and opacity fills the first column. Player name, vehicle, result,
 * kills, damage and top damage text follow in order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    /// <summary>
    /// Each call returns a fresh control tree. Every TextBlock binds the same FontWeight property,
    /// so all the text in one tab changes weight together.
    /// </summary>
    private Control BuildBattleTab()
    {
        // The 9 by 9 pixel square gets no Grid.SetColumn call, so it stays in column 0 and sits
        // left-aligned inside that 16-pixel column.
        var screenshotBorder = new Border
        {
            Width = 9, Height = 9,
            CornerRadius = new CornerRadius(2),
            [!Border.BackgroundProperty] = new Binding(nameof(BattleSummaryTabItem.ScreenshotIndicatorColor)),
            [!Visual.OpacityProperty]    = new Binding(nameof(BattleSummaryTabItem.ScreenshotIndicatorOpacity)),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment   = Avalonia.Layout.VerticalAlignment.Center,
        };

        // Only the name trims with an ellipsis, because its star column gets whatever width the
        // fixed columns leave and can shrink below the text length.
        var playerBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.PlayerName)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(playerBlock, 1);

        // The vehicle and the number columns are right-aligned so their values line up at the
        // right edge of each fixed-width column.
        var vehicleBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.Vehicle)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        Grid.SetColumn(vehicleBlock, 2);

        var resultBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.Result)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        Grid.SetColumn(resultBlock, 3);

        var kBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.Kills)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        Grid.SetColumn(kBlock, 4);

        var dmgBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.Damage)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        Grid.SetColumn(dmgBlock, 5);

        var topDmgBlock = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(BattleSummaryTabItem.TopDamage)),
            FontSize = 12,
            [!TextBlock.FontWeightProperty] = new Binding(nameof(BattleSummaryTabItem.FontWeight)),
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        Grid.SetColumn(topDmgBlock, 6);

        // The widths run 16, star, 52, MinimapStep, 60, 64 and 60 pixels. The result column takes
        // its width from MinimapStep rather than a literal, so changing that value also resizes
        // this column.
        var tabGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(16, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(52, GridUnitType.Pixel),
                new ColumnDefinition(MinimapStep, GridUnitType.Pixel),
                new ColumnDefinition(60, GridUnitType.Pixel),
                new ColumnDefinition(64, GridUnitType.Pixel),
                new ColumnDefinition(60, GridUnitType.Pixel),
            },
        };

        // The order of adding children does not place them; the Grid.SetColumn calls above do.
        tabGrid.Children.Add(screenshotBorder);
        tabGrid.Children.Add(playerBlock);
        tabGrid.Children.Add(vehicleBlock);
        tabGrid.Children.Add(resultBlock);
        tabGrid.Children.Add(kBlock);
        tabGrid.Children.Add(dmgBlock);
        tabGrid.Children.Add(topDmgBlock);

        // The brush is fetched once, when the tab is built, and is not a dynamic reference. The
        // top-only 1-pixel border draws a line above each tab.
        var tabBorder = new Border
        {
            BorderBrush = (IBrush?)this.FindResource("WotBorder"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 3, 0, 3),
            Child = tabGrid,
        };

        return tabBorder;
    }
}
