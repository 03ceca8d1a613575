using Avalonia.Controls;

namespace WoTFileReader.App.Views;

/// <summary>
/// The vehicle's details in its window: modules and ammunition, penetration inputs, pose, visual options, the
/// technical data, equipment and crew skills.
/// </summary>
public partial class VehicleDetailsView : UserControl
{
    public VehicleDetailsView()
    {
        InitializeComponent();
    }
}
