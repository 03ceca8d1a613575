/*
 * Describes one consumable or device and which slot categories accept it.
 */
using System.Buffers.Binary;
using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// <summary>A consumable or optional device.</summary>
public sealed record EquipmentItem(
    string Key,
    string Name,
    string? Archetype,
    string? Installed,
    string? Icon,
    EquipmentKind Kind,
    int Level,
    IReadOnlyList<EquipmentCategory> Categories,
    double Weight,
    IReadOnlyList<EquipmentEffect> Effects)
{
    /// <summary>
    /// The None category never fits, even when an item lists it.
    /// </summary>
    public bool Fits(EquipmentCategory slot) => slot != EquipmentCategory.None && Categories.Contains(slot);
}
