/*
 * Turns pointer presses and releases on battle rows into the view model's drag and drop, and
 * passes a row's template choice to that row's command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that start in a text box start no drag, so editing still works.
        if (e.Source is TextBox)
        {
            e.Handled = false;
            return;
        }

        if (DataContext is BattleViewModel vm)
        {
            // Window-relative position, the same frame as the point later given to ExecuteDrop.
            var pt = e.GetCurrentPoint(this);
            vm.InitiateDrag(pt.Position);
        }
    }

    private void OnRowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only handle drag-release if a drag is active
        var dc = DataContext as BattleViewModel;
        if (dc is not { IsDragging: true }) return;

        var pt = e.GetCurrentPoint(this);
        dc.ExecuteDrop(pt.Position);
        e.Handled = true;
    }

    private void OnPlayerTemplateSelected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (null) is ignored.
        if (sender is ComboBox cb && cb.DataContext is PlayerRowViewModel row && cb.SelectedItem is TemplateInfo t)
        {
            row.SelectTemplate.Execute(t);
        }
    }
}
