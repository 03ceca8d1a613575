using Avalonia.Data.Converters;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// One vehicle in the players list with a "shown" checkbox.
///
/// The vehicle-type name and class can be filled in later through
/// <see cref="ShowTank"/>; until then the raw type identifier
/// (e.g. <c>R171_M4A3E8_HVSS_PB540</c>) is shown as a placeholder.
/// </summary>
public partial class ReplayPlayerItem : ObservableObject
{
    private readonly Action changed;

    /// <summary>Player name, with " [CLAN]" appended when in a clan.</summary>
    public string Name { get; }
    public int EntityId { get; }
    public bool IsRecorder { get; }

    /// <summary>The per-vehicle colour used for its markers (allies/enemies/own).</summary>
    public IBrush Color { get; }

    public ReplayPlayerItem(ReplayVehicle vehicle, ReplayVehicleInfo? info,
        bool ally, Action changed)
    {
        this.changed = changed;
        EntityId = vehicle.EntityId;
        var clan = vehicle.Clan;
        Name = clan is { Length: > 0 } ? $"{vehicle.Name} [{clan}]" : vehicle.Name;
        // An empty tag ignores info and takes the label from MapLabels.TankName; otherwise the raw
        // tag stands in when info is null.
        vehicleName = vehicle.VehicleTag.Length > 0
            ? info?.VehicleName ?? vehicle.VehicleTag
            : MapLabels.TankName("", null);
        vehicleClass = info?.VehicleClass;
        IsRecorder = vehicle.IsRecorder;
        // The recorder keeps the own colour even when ally is also true.
        Color = vehicle.IsRecorder ? AppColors.MarkerOwn
            : ally ? AppColors.MarkerAlly : AppColors.MarkerEnemy;
    }

    [ObservableProperty] private string vehicleName;
    [ObservableProperty] private string? vehicleClass;
    /// <summary>
    /// Setting the field directly never calls changed during construction.
    /// </summary>
    [ObservableProperty] private bool isShown = true;

    /// <summary>Fills in the vehicle name/class.</summary>
    public void ShowTank(ReplayVehicleInfo info)
    {
        VehicleName = info.VehicleName;
        VehicleClass = info.VehicleClass;
    }

    /// <summary>
    /// Runs only when IsShown actually changes, so setting the same value again does not refresh
    /// the view.
    /// </summary>
    partial void OnIsShownChanged(bool value) => changed();

    public static readonly FuncValueConverter<bool, FontWeight> BoldIfTrue =
        new(bold => bold ? FontWeight.SemiBold : FontWeight.Normal);
}
