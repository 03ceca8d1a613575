/*
 * A window for one vehicle's details that disposes its VehicleDetailsViewModel data context when
 * it closes.
 */
using Avalonia.Controls;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

/// <summary>
/// Standalone window showing one vehicle's details.
/// </summary>
public partial class VehicleWindow : Window
{
    public VehicleWindow()
    {
        InitializeComponent();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        (DataContext as VehicleDetailsViewModel)?.Dispose();
        base.OnClosed(e);
    }
}
