using Avalonia.Controls;

namespace WoTFileReader.App.Views;

/// <summary>
/// Reiter mit der Heatmap: links Ebenen, Vergleich, Darstellung und Filter,
/// rechts die Karte als Fläche oder in 3D auf dem Gelände (<see cref="Map3D"/>).
/// </summary>
public partial class HeatmapTabView : UserControl
{
    public HeatmapTabView()
    {
        // Builds the XAML tree, including Map3D, whose GroundHover drives the canvas hover.
        InitializeComponent();
    }
}
