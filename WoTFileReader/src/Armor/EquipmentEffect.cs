namespace WoTFileReader.Armor;

/// <summary>One stat an equipment item changes, with the value it has in a slot of
/// its own category.</summary>
public sealed record EquipmentEffect(
    EquipmentStat Stat,
    bool Add,
    double Value,
    double CategoryValue,
    bool Situational = false)
{
    /// <summary>
    /// CategoryValue applies only when the item sits in a slot of its own category.
    /// </summary>
    public double ValueIn(bool categorySlot) => categorySlot ? CategoryValue : Value;
}
