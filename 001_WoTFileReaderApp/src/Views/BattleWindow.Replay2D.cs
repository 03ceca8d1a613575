using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

/// <summary>
/// Tab 3, the 2D replay: its lists take the code-built templates, and the player under the pointer in
/// the player lists is picked out on the map.
/// </summary>
public partial class BattleWindow : Window
{
    /// <summary>Called after InitializeComponent.</summary>
    private void useReplayTemplates()
    {
        if (this.FindControl<ListBox>("EventList") is { } events)
            events.ItemTemplate = new FuncDataTemplate<ReplayEventItem>((_, _) => BattleTemplates.BuildEventRow());
        if (this.FindControl<ListBox>("SketchToolList") is { } tools)
        {
            tools.ItemTemplate = new FuncDataTemplate<SketchToolChoice>((_, _) => BattleTemplates.BuildIconItem());
            tools.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildIconListPanel);
        }
        if (this.FindControl<ListBox>("SketchColorList") is { } colors)
        {
            colors.ItemTemplate = new FuncDataTemplate<SketchColorChoice>((_, _) => BattleTemplates.BuildMarkerItem());
            colors.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildMarkerListPanel);
        }
        if (this.FindControl<ListBox>("TeamListChoiceList") is { } teamLists)
        {
            teamLists.ItemTemplate = new FuncDataTemplate<TeamListChoice>((_, _) => BattleTemplates.BuildLabelItem());
            teamLists.ItemsPanel = new FuncTemplate<Panel?>(BattleTemplates.BuildLabelRowPanel);
        }
    }

    void ReplayPlayer_PointerEntered(object? sender, PointerEventArgs e)
    {
        if ((sender as Control)?.DataContext is ReplayPlayerItem player)
            this.FindControl<ReplayMapView>("ReplayMap")?.ApplyHover(new ReplayMapView.MapHoverEventArgs(player.EntityId));
    }

    void ReplayPlayer_PointerExited(object? sender, PointerEventArgs e)
        => this.FindControl<ReplayMapView>("ReplayMap")?.ApplyHover(null);
}
