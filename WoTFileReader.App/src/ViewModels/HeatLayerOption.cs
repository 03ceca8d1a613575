/*
 * Holds one heat-map layer entry for the UI. Layer, title and short name are fixed at
 * construction, while the on/off state and palette are observable and may change; the layer starts
 * off unless isOn is passed.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

public partial class HeatLayerOption : ViewModelBase
{
    public HeatLayerOption(HeatLayer layer, string title, string shortName,
        HeatPalette palette, bool isOn = false)
    {
        Layer = layer;
        Title = title;
        ShortName = shortName;
        this.isOn = isOn;
        this.palette = palette;
    }

    public HeatLayer Layer { get; }
    public string Title { get; }
    public string ShortName { get; }

    [ObservableProperty] private bool isOn;
    [ObservableProperty] private HeatPalette palette;
}
