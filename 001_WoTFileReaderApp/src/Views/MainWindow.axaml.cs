using Avalonia.Controls;

namespace WoTFileReader.App.Views;

/// <summary>The main window: the battle list, statistics, heatmaps, vehicles, comparison, settings and help as tabs.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
