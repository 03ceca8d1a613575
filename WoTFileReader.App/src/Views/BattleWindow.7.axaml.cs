using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    /// <summary>
    /// Row template for a <see cref="BattleRowViewModel"/>: a muted, indented label
    /// on the left and a value in an auto-sized column on the right.
    /// </summary>
    private static IDataTemplate CreateBattleRowTemplate()
    {
        // Each item gets its own new grid, with bindings reaching the item through DataContext.
        return new FuncDataTemplate<BattleRowViewModel>((_, _) => BuildBattleRow());
    }

    private static Grid BuildBattleRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var label = new TextBlock();
        // Bindings name view-model properties as strings resolved through the row's DataContext,
        // so renaming a property breaks them silently at runtime.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        // Indent feeds Margin directly, so it must be a Thickness or convertible to one.
        label.Bind(Layoutable.MarginProperty, new Binding("Indent"));
        grid.Children.Add(label);

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueForeground"));
        value.Bind(TextBlock.FontWeightProperty, new Binding("ValueFontWeight"));
        grid.Children.Add(value);

        return grid;
    }
}
