/*
 * Sets up a battle details window whose item visuals are built in code rather than markup. The
 * constructor registers window-wide templates chosen by item type, and gives several lists their
 * own item templates and panels. Click handlers pass team-column sorting to the
 * BattleDetailsViewModel and open the selected player's external links. Pointer handlers set or
 * clear the replay's highlighted entity. The nested BattleTemplates class builds the small
 * controls for replay events, sketch tools, sketch colours and team-list choices, each bound by
 * property name to its item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Storage;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    /// <summary>
    /// Templates are added after InitializeComponent. An ItemTemplate set directly on a list is
    /// used instead of the window-wide lookup, so MedalList shows AchievementView items through
    /// CreateIconCell rather than the BuildBadge template.
    /// </summary>
    public BattleWindow()
    {
        InitializeComponent();
        // The code-built templates: rows, badges, panels and missions by their item type, the
        // medals in the header as their own larger cells.
        DataTemplates.Add(new FuncDataTemplate<StatLine>((_, _) => BuildStatRow()));
        DataTemplates.Add(new FuncDataTemplate<AchievementView>((_, _) => BuildBadge()));
        DataTemplates.Add(new FuncDataTemplate<StatSection>((_, _) => StatPanelTemplates.BuildStatPanel()));
        DataTemplates.Add(new FuncDataTemplate<MissionView>((_, _) => BuildStatusSection()));
        InteractionList.ItemTemplate = BuildInteractionRowTemplate();
        MedalList.ItemTemplate = new FuncDataTemplate<AchievementView>((_, _) => CreateIconCell());
        MedalList.ItemsPanel = new FuncTemplate<Panel?>(CreateItemsPanel);
        // Tab 3: the event rows and the sketch and team-list pickers.
        EventList.ItemTemplate = new FuncDataTemplate<ReplayEventItem>((_, _) => BattleTemplates.BuildEventRow());
        SketchToolList.ItemTemplate = new FuncDataTemplate<SketchToolChoice>((_, _) => BattleTemplates.BuildIconItem());
        SketchToolList.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildIconListPanel);
        SketchColorList.ItemTemplate = new FuncDataTemplate<SketchColorChoice>((_, _) => BattleTemplates.BuildMarkerItem());
        SketchColorList.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildMarkerListPanel);
        TeamListChoiceList.ItemTemplate = new FuncDataTemplate<TeamListChoice>((_, _) => BattleTemplates.BuildLabelItem());
        TeamListChoiceList.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildLabelRowPanel);
    }

    /// <summary>
    /// Passes true for the allied team here and false for the enemy team in the handler below.
    /// </summary>
    private void AlliedHeader_Click(object? sender, RoutedEventArgs e) => sortTeam(true, sender);

    private void EnemyHeader_Click(object? sender, RoutedEventArgs e) => sortTeam(false, sender);

    private void sortTeam(bool allied, object? sender)
    {
        // The column comes from the clicked control's Tag. If that Tag is not a TeamColumn, or the
        // DataContext is not the view model, the click does nothing.
        if (DataContext is BattleDetailsViewModel vm && sender is Control { Tag: TeamColumn column })
            vm.SortTeam(allied, column);
    }

    private void TomatoPlayer_Click(object? sender, RoutedEventArgs e)
    {
        // With no player selected, nothing opens.
        if (selectedPlayer() is { } row) ErrorReporter.OpenLink(row.TomatoPlayerUrl);
    }

    private void TomatoTank_Click(object? sender, RoutedEventArgs e)
    {
        if (selectedPlayer() is { } row) ErrorReporter.OpenLink(row.TomatoTankUrl);
    }

    /// <summary>
    /// An allied selection wins when both sides have one. Returns null when the DataContext is not
    /// a BattleDetailsViewModel or when neither side has a selection.
    /// </summary>
    private PlayerRow? selectedPlayer()
        => DataContext is BattleDetailsViewModel vm ? vm.SelectedAllied ?? vm.SelectedEnemy : null;

    /// <summary>Hovering a player in the replay's lists highlights their vehicle.</summary>
    private void ReplayPlayer_PointerEntered(object? sender, PointerEventArgs e)
    {
        // The hovered row's own DataContext supplies the entity id. Nothing happens while the view
        // model has no Replay loaded.
        if (sender is Control { DataContext: ReplayPlayerItem player } && DataContext is BattleDetailsViewModel { Replay: { } replay })
            replay.HighlightedEntity = player.EntityId;
    }

    private void ReplayPlayer_PointerExited(object? sender, PointerEventArgs e)
    {
        // Clears the highlight no matter which row was left, so the pointer's next PointerEntered
        // is what sets a new one.
        if (DataContext is BattleDetailsViewModel { Replay: { } replay })
            replay.HighlightedEntity = null;
    }

    private static class BattleTemplates
    {
        public static Control BuildEventRow()
        {
            // Column widths are 38 pixels for the time, 18 pixels for the symbol, and the rest for
            // the text.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("38,18,*")
            };

            var time = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            time.Classes.Add("muted");
            // String bindings resolve against the row's item at runtime. A misspelled property
            // name leaves the cell empty rather than causing a compile error.
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            row.Children.Add(time);

            var symbol = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(symbol, 1);
            symbol.Bind(TextBlock.TextProperty, new Binding("Icon"));
            symbol.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
            row.Children.Add(symbol);

            var text = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Wrapping lets long event text make the row taller instead of being clipped in the
            // star column.
            Grid.SetColumn(text, 2);
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            row.Children.Add(text);

            return row;
        }

        public static Panel BuildIconListPanel() => new StackPanel { Spacing = 3 };

        public static Control BuildIconItem()
        {
            var item = new Border();
            item.Classes.Add("sketchItem");
            item.Bind(ToolTip.TipProperty, new Binding("Tip"));

            var icon = new Avalonia.Controls.Shapes.Path
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.Classes.Add("icon");
            icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
            // The stroke follows the Foreground of the enclosing ListBoxItem, so the icon's colour
            // changes with whatever the list item shows rather than being fixed here.
            icon.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBoxItem)
                }
            });
            item.Child = icon;

            return item;
        }

        public static Panel BuildMarkerListPanel() => new StackPanel { Spacing = 3 };

        public static Control BuildMarkerItem()
        {
            var item = new Border();
            item.Classes.Add("sketchItem");
            item.Bind(ToolTip.TipProperty, new Binding("Tip"));

            // The dot is always 16 by 16 with a 1-pixel black outline. Only its fill comes from
            // the item's Brush.
            var dot = new Ellipse
            {
                Width = 16,
                Height = 16,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            dot.Bind(Shape.FillProperty, new Binding("Brush"));
            item.Child = dot;

            return item;
        }

        /// <summary>
        /// Lays choices out side by side with 2 pixels between them, unlike the vertical tool and
        /// colour lists.
        /// </summary>
        public static Panel BuildLabelRowPanel() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };

        public static Control BuildLabelItem()
        {
            // A 9-point centred glyph keeps each choice small in the horizontal row. The tooltip
            // carries the longer description.
            var label = new TextBlock
            {
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Glyph"));
            label.Bind(ToolTip.TipProperty, new Binding("Tip"));
            return label;
        }

        public static Panel BuildWrapPanel() => new WrapPanel();
    }
}
