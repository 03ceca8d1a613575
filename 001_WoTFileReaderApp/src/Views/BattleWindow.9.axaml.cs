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
using WoTFileReader.Core;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    private BattleMapView _view = null!;

    public BattleWindow(ReplayFile replay, IReadOnlyList<BattleAlbumEntry>? album, CancellationTokenSource? cts)
    {
        AvaloniaXamlLoader.Load(this);
        Title = $"Battle Viewer — {System.IO.Path.GetFileName(replay.FilePath)}";

        // This must run after Load, because the named control exists only once the XAML is loaded.
        _view = this.FindControl<BattleMapView>("View")!;
        DataContext = new BattleWindowViewModel();

        // Subscribing null adds no handler, so without a token source closing cancels nothing. The
        // window only calls Cancel and never disposes the source.
        Closed += cts == null ? null : (_, _) => cts.Cancel();
        if (album != null && album.Count > 0)
            KeyDown += (_, e) =>
            {
                // The handler is attached only for a non-empty album. Every key is marked handled,
                // even ones HandleKeyDown may not act on.
                _view.HandleKeyDown(e.Key, e.KeyModifiers, album);
                e.Handled = true;
            };
    }

    /// <summary>
    /// The bindings resolve by property name against the row's DataContext at runtime, so a renamed
    /// property leaves its text blank instead of failing to build.
    /// </summary>
    private static Control BuildStatRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        label.Bind(Layoutable.MarginProperty, new Binding("LabelMargin"));
        grid.Children.Add(label);

        var value = new TextBlock();
        // The Auto column sizes to the value, and the label takes the remaining width.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
        value.Bind(TextBlock.FontWeightProperty, new Binding("ValueWeight"));
        grid.Children.Add(value);

        return grid;
    }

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
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        panel.Children.Add(summary);

        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<StatusLine>((_, _) => BuildStatusLine()),
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        panel.Children.Add(lines);

        return panel;
    }

    private static Control BuildStatusLine()
    {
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
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("Brush"));
        grid.Children.Add(value);

        return grid;
    }
}
