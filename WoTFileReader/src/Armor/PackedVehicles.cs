using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// <summary>
/// How a vehicle is sold and whether it is kept out of the regular list, as
/// read from its catalogue entry's tags and price.
/// </summary>
public readonly record struct VehicleKindInfo(VehicleKind Kind, bool Hidden);

public static class VehicleKinds
{
    // Tags of event-, test- and special-mode vehicles, which are hidden.
    private static readonly HashSet<string> HiddenTags = new(StringComparer.Ordinal)
    {
        "testTank", "event_battles", "battle_royale", "maps_training", "bot_hunter",
        "fort_rush", "fallout", "epic_battles", "comp7", "clanWarsBattles", "spawned",
        "premiumIGR",
    };

    public static VehicleKindInfo Classify(PackedXmlNode entry)
    {
        // Missing tags give an empty list, so the entry is Stock or Premium and never hidden.
        string[] tags = entry.ChildText("tags")?.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries) ?? [];
        bool hidden = tags.Any(HiddenTags.Contains);

        // A collector tag wins; otherwise a gold price marks a premium vehicle.
        bool hasGoldPrice = entry.Child("price")?.Child("gold") is not null;
        // Order sets precedence: a collector tag beats a gold price, which beats secret or
        // special, so a special vehicle with a gold price is Premium.
        VehicleKind kind = tags.Contains("collectorVehicle") ? VehicleKind.Collector
            : hasGoldPrice ? VehicleKind.Premium
            : tags.Contains("secret") || tags.Contains("special") ? VehicleKind.Special
            : VehicleKind.TechTree;

        return new VehicleKindInfo(kind, hidden);
    }
}
