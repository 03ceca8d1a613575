using Avalonia.Controls;

namespace WoTFileReader.App.Views;

/// <summary>Two vehicles side by side: each with its modules and ammunition, below the compared values.</summary>
public partial class VehicleCompareView : UserControl
{
    public VehicleCompareView()
    {
        InitializeComponent();
    }
}
