using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Ein Einbauplatz einer Kategorie, frei oder belegt.
/// </summary>
/// <param name="Category">Die Kategorie des Platzes.</param>
/// <param name="Tile">Das eingebaute Gerät; bei einem freien Platz <see langword="null"/>.</param>
/// <param name="Boosted">Ob das Gerät in diesem Platz stärker wirkt.</param>
/// <param name="Remove">Nimmt das Gerät aus seinem Platz.</param>
public sealed record EquipmentSlotView(string Category, EquipmentTile? Tile, bool Boosted, IRelayCommand Remove)
{
    public bool IsEmpty => Tile is null;
    /// <summary>
    /// A tile with no chosen variant also reads as free here, even though IsEmpty is false.
    /// </summary>
    public string Name => Tile?.Item?.Name ?? Tr.L("frei");
    public Bitmap? Icon => Tile?.Icon;
    public string Badge => Tile?.Badge ?? "";
    /// <summary>
    /// The tip uses the tile's own Boosted flag, not this slot's.
    /// </summary>
    public string Tip => Tile is not null ? Tile.Tip + "\n" + Tr.L("Klick: herausnehmen") : Tr.L("Freier Platz");
}
