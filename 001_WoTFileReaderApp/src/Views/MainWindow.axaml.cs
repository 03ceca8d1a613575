using Avalonia.Controls;

namespace WoTFileReader.App.Views;

/// <summary>The main window: the battle list, statistics, heatmaps, vehicles, comparison, settings and help as tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The comparison reads its vehicle lists only once its tab is first shown.
        CompareTab.PropertyChanged += (_, e) =>
        {
            if (e.Property == TabItem.IsSelectedProperty) showCompare();
        };
        DataContextChanged += (_, _) => showCompare();
    }

    private void showCompare()
    {
        if (CompareTab.IsSelected && !compareShown && DataContext is ViewModels.MainWindowViewModel vm)
        {
            compareShown = true;
            vm.Compare.Activate();
        }
    }

    private bool compareShown;
}
