/*
 * Turns vehicle data into display labels: tier numbers become Roman numerals, class keys become
 * localized names, short codes or sort ranks, and tag prefixes become localized nation names.
 * Every member is a stateless static function; the only shared state is the read-only numeral
 * table. Unknown class or nation keys come back as the raw key (empty for null), while ClassShort
 * returns empty and ClassOrder ranks them last with 5.
 */
using WoTFileReader.Localization;

namespace WoTFileReader.Statistics;

/// <summary>
/// Bezeichnungen für Panzer: römische Stufen, Panzerungsklassen und Nationen – eingedeutscht.
/// </summary>
public static class VehicleLabels
{
    /// <summary>
    /// Index 0 is empty so tier n reads Roman[n] directly; the length of 12 limits RomanTier to
    /// tiers 1 to 11, so tier 0 or 12 yields an empty string.
    /// </summary>
    private static readonly string[] Roman = ["", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI"];

    /// <summary>Römische Schreibweise einer Tierstufe (1–11); sonst leer.</summary>
    public static string RomanTier(int tier) => tier > 0 && tier < Roman.Length ? Roman[tier] : "";

    /// <summary>Klassenname zum Vergleichskürzel (<c>lightTank</c> …).</summary>
    public static string ClassName(string? vehicleClass) => vehicleClass switch
    {
        "lightTank" => Tr.L("Leichte Panzer"),
        "mediumTank" => Tr.L("Mittlere Panzer"),
        "heavyTank" => Tr.L("Schwere Panzer"),
        "AT-SPG" => Tr.L("Jagdpanzer"),
        "SPG" => Tr.L("Artillerie"),
        _ => vehicleClass ?? "",
    };

    /// <summary>Kurzform der Klasse (LT/MT/HT/TD/SPG).</summary>
    public static string ClassShort(string? vehicleClass) => vehicleClass switch
    {
        "lightTank" => "LT",
        "mediumTank" => "MT",
        "heavyTank" => "HT",
        "AT-SPG" => "TD",
        "SPG" => "SPG",
        _ => "",
    };

    /// <summary>Sortierreihenfolge der Klassen (LT … SPG).</summary>
    public static int ClassOrder(string? vehicleClass) => vehicleClass switch
    {
        "lightTank" => 0,
        "mediumTank" => 1,
        "heavyTank" => 2,
        "AT-SPG" => 3,
        "SPG" => 4,
        _ => 5,
    };

    /// <summary>Nationen-Schlüssel aus einem Panzer-Tag (z. B. <c>ussr-T-34-85</c>).</summary>
    public static string NationOf(string? tag)
    {
        if (string.IsNullOrEmpty(tag)) return "";
        // The nation key ends at the first colon or hyphen: "ussr-T-34-85" gives "ussr".
        int i = tag.IndexOfAny([':', '-']);
        // Requiring i > 0 returns empty both when no separator exists (i = -1) and when the tag
        // starts with one (i = 0).
        return i > 0 ? tag[..i] : "";
    }

    /// <summary>Nationaler Name zum Schlüssel.</summary>
    public static string NationName(string? nation) => nation switch
    {
        "ussr" => Tr.L("UdSSR"),
        "germany" => Tr.L("Deutschland"),
        "usa" => "USA",
        "france" => Tr.L("Frankreich"),
        "uk" => Tr.L("Großbritannien"),
        "china" => "China",
        "japan" => "Japan",
        "czech" => Tr.L("Tschechoslowakei"),
        "sweden" => Tr.L("Schweden"),
        "poland" => Tr.L("Polen"),
        "italy" => Tr.L("Italien"),
        _ => nation ?? "",
    };
}
