using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WoTFileReader.App.ViewModels;

using Avalonia;
namespace WoTFileReader.App.Views;

public partial class VehiclesTabView : UserControl
{
    public VehiclesTabView()
    {
        InitializeComponent();

        // Recompute the column count whenever the tile list is resized.
        // Width can be 0 (unmeasured) -> skip.
        TileRows.SizeChanged += (_, e) =>
        {
            // TileWidth and 8 must match the card Width and Button.tile margin in the XAML; 1000 px
            // gives 5 columns.
            if (DataContext is VehicleCatalogViewModel vm && e.NewSize.Width > 0)
                vm.SetColumns((int)((e.NewSize.Width - 20) / (VehicleCatalogViewModel.TileWidth + 8))); // minus scrollbar, tile width + spacing
        };
    }
}
