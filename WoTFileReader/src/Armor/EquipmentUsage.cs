using System.Collections.Generic;
using System.Linq;

namespace WoTFileReader.Armor;

/// <summary>A concrete equipment loadout and the share of tracked players who run it.</summary>
public sealed record PopularLoadout(IReadOnlyList<string> Installed, double Percent);

/// <summary>A vehicle's fittable equipment: its categories, the candidate items and the player-popular
/// loadouts. For a premium hull the per vehicle data is empty, so every value here is the Standard analogue
/// and <see cref="FallbackFrom"/> names it.</summary>
public sealed record VehicleEquipmentOptions(
    IReadOnlyList<EquipmentCategory> Slots,
    IReadOnlyList<EquipmentItem> Items,
    IReadOnlyList<PopularLoadout> Popular,
    IReadOnlyList<PopularLoadout> Legendary = null,
    string FallbackFrom = null)
{
    /// <summary>
    /// Loadouts shown as legendary. Defaults to null rather than an empty list, so callers must
    /// check for null before enumerating it.
    /// </summary>
    public IReadOnlyList<PopularLoadout> Legendary { get; init; } = Legendary;

    /// <summary>The Standard analogue whose data stands in for this vehicle's; <c>null</c> when none.</summary>
    public string FallbackFrom { get; init; } = FallbackFrom;

    /// <summary>The item with this archetype or stock name, if fittable on this vehicle (the Standard-
    /// analogue pool for a Premium hull, which has no equipment of its own).</summary>
    public EquipmentItem ItemFor(string name) =>
        Items.FirstOrDefault(i => i.Installed == name && i.Kind == EquipmentKind.Standard)
        ?? Items.FirstOrDefault(i => i.Archetype == name);

    /// <summary>
    /// One shared instance with no slots, items or popular loadouts, so ItemFor returns null for
    /// every name. Legendary and FallbackFrom stay null, so this does not name a Standard analogue.
    /// </summary>
    public static VehicleEquipmentOptions Empty { get; } =
        new([], [], []);
}

/// <summary>Paths of the component XML files consulted for a vehicle's usage.</summary>
public sealed record EquipmentUsageFiles(string Usage, string Legendary, string FallbackXml);

/// <summary>An item fitted on a specific vehicle, and whether its slot is hull-defined (a fixed category
/// slot or the vehicle's own fire extinguisher) — slots that exist before any equipment is chosen. <paramref name="Slot"/>
/// is the exact index for leveling (-1 when unknown).</summary>
public sealed record FittedEquipment(EquipmentItem Item, bool CategorySlot, int Slot = -1);
