using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

/// <summary>The battle list tab: search, filters, sort and pages over <see cref="ReplayListViewModel"/>.</summary>
public partial class BattleList : UserControl
{
    /// <summary>A double click or Enter on a battle row.</summary>
    public event Action<ReplayRow>? BattleOpened;

    public BattleList()
    {
        InitializeComponent();
    }

    private void Rows_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only a double click on a row opens; one on the scroll bar or the empty space does not.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true) != null) open();
    }

    private void Rows_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        open();
        e.Handled = true;
    }

    private void open()
    {
        if (DataContext is ReplayListViewModel { SelectedRow: { } row }) BattleOpened?.Invoke(row);
    }
}
