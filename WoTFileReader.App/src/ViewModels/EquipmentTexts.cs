/*
 * Turns equipment items, categories, stats and effects into display strings, passing each fixed
 * phrase through Tr.L so it can be localized. Variant and Badge map an item's kind to a long label
 * and a short badge, and Category names a category. Effect and SkillEffect join a stat name from
 * stat with a signed amount. Equipment amounts are read as multipliers or as additive values,
 * depending on effect.Add. The class holds no state.
 */
using System.Globalization;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>How equipment items are worded and badged wherever they appear.</summary>
public static class EquipmentTexts
{
    /// <summary>
    /// Any kind not listed falls back to the standard label. Only Modernized passes the item's
    /// level into its format string.
    /// </summary>
    public static string Variant(EquipmentItem item) => item.Kind switch
    {
        EquipmentKind.TrophyBasic => Tr.L("Trophäe"),
        EquipmentKind.TrophyUpgraded => Tr.L("Trophäe, verbessert"),
        EquipmentKind.Deluxe => Tr.L("Verbessert"),
        EquipmentKind.Modernized => Tr.L("Modernisiert, Stufe {0}", item.Level),
        _ => Tr.L("Standard"),
    };

    /// <summary>
    /// An unlisted kind yields an empty string that is not passed through Tr.L, so such items get
    /// no badge.
    /// </summary>
    public static string Badge(EquipmentItem item) => item.Kind switch
    {
        EquipmentKind.TrophyBasic => Tr.L("T"),
        EquipmentKind.TrophyUpgraded => Tr.L("T+"),
        EquipmentKind.Deluxe => Tr.L("V"),
        EquipmentKind.Modernized => Tr.L("M{0}", item.Level),
        _ => "",
    };

    public static string Category(EquipmentCategory category) => category switch
    {
        EquipmentCategory.Firepower => Tr.L("Feuerkraft"),
        EquipmentCategory.Survivability => Tr.L("Überleben"),
        EquipmentCategory.Mobility => Tr.L("Mobilität"),
        EquipmentCategory.Stealth => Tr.L("Tarnung und Aufklärung"),
        _ => "",
    };

    /// <summary>
    /// A stat with no mapping falls back to its enum member name, unlocalized.
    /// </summary>
    private static string stat(EquipmentStat stat) => stat switch
    {
        EquipmentStat.CrewLevel => Tr.L("Besatzung"),
        EquipmentStat.Reload => Tr.L("Nachladezeit"),
        EquipmentStat.AimTime => Tr.L("Zielzeit"),
        EquipmentStat.Accuracy => Tr.L("Streuung auf 100 m"),
        EquipmentStat.Dispersion => Tr.L("Streuung beim Fahren, Drehen und nach dem Schuss"),
        EquipmentStat.ViewRange => Tr.L("Sichtweite"),
        EquipmentStat.EnginePower => Tr.L("Motorleistung"),
        EquipmentStat.ForwardSpeed => Tr.L("Höchstgeschwindigkeit vorwärts"),
        EquipmentStat.BackwardSpeed => Tr.L("Höchstgeschwindigkeit rückwärts"),
        EquipmentStat.HullTraverse => Tr.L("Wannendrehung"),
        EquipmentStat.TurretTraverse => Tr.L("Turmdrehung"),
        EquipmentStat.TerrainResistance => Tr.L("Bodenwiderstand"),
        EquipmentStat.Health => Tr.L("Lebenspunkte"),
        EquipmentStat.ChassisHealth => Tr.L("Lebenspunkte der Kette"),
        EquipmentStat.ChassisRepairSpeed => Tr.L("Reparatur der Kette"),
        EquipmentStat.AmmoBayHealth => Tr.L("Munitionslager"),
        EquipmentStat.FuelTankHealth => Tr.L("Kraftstofftank"),
        EquipmentStat.EngineHealth => Tr.L("Motor"),
        EquipmentStat.FireChance => Tr.L("Brandgefahr"),
        EquipmentStat.RepairSpeed => Tr.L("Reparatur"),
        EquipmentStat.CamoStill => Tr.L("Tarnung stehend"),
        EquipmentStat.CamoMoving => Tr.L("Tarnung fahrend"),
        EquipmentStat.DispersionMoving => Tr.L("Streuung beim Fahren"),
        EquipmentStat.DispersionTurret => Tr.L("Streuung beim Drehen des Turms"),
        EquipmentStat.TerrainMedium => Tr.L("Bodenwiderstand mittel"),
        EquipmentStat.TerrainSoft => Tr.L("Bodenwiderstand weich"),
        EquipmentStat.CamoFactor => Tr.L("Tarnung"),
        EquipmentStat.MagazineReload => Tr.L("Nachladen des Magazins"),
        EquipmentStat.ShellVelocity => Tr.L("Geschossgeschwindigkeit"),
        _ => stat.ToString(),
    };

    /// <summary>The change an effect makes.</summary>
    private static string amount(EquipmentEffect effect, double value)
    {
        // Formats with at most one decimal in the current culture. Negatives get a minus-sign
        // glyph and everything else gets "+", so zero shows as "+0".
        string signed(double v, string unit) =>
            (v < 0 ? "−" : "+") + Math.Abs(v).ToString("0.#", CultureInfo.CurrentCulture) + unit;

        // A non-additive value is a multiplier: 1.1 gives (1.1 − 1) × 100 = 10, shown as "+10 %",
        // and 0.9 gives "−10 %".
        if (!effect.Add)
        {
            return signed((value - 1) * 100, " %");
        }
        // Additive speeds stay in km/h. Camouflage values are fractions scaled by 100, so 0.05
        // becomes "+5 %". Every other additive value is printed as it stands, with a percent sign.
        return effect.Stat switch
        {
            EquipmentStat.ForwardSpeed or EquipmentStat.BackwardSpeed => signed(value, " km/h"),
            EquipmentStat.CamoStill or EquipmentStat.CamoMoving
                => signed(value * 100, " %"),
            _ => signed(value, " %"),
        };
    }

    /// <summary>A skill bonus written out.</summary>
    public static string SkillEffect(SkillEffect effect)
    {
        // The skill effect is evaluated once with argument 100, and only that value is formatted.
        double value = effect.At(100);
        // Terrain resistance uses the inverse ratio: 0.8 gives (1 / 0.8 − 1) × 100 = 25, so "+25
        // %". CrewLevel is printed directly, and other stats are treated as multipliers.
        string amount = effect.Stat switch
        {
            EquipmentStat.CrewLevel => signed(value, " %"),
            EquipmentStat.ForwardSpeed or EquipmentStat.BackwardSpeed => signed(value, " km/h"),
            EquipmentStat.TerrainMedium or EquipmentStat.TerrainSoft =>
                signed((1 / value - 1) * 100, " %"),
            _ => signed((value - 1) * 100, " %"),
        };
        return stat(effect.Stat) + " " + amount;
    }

    /// <summary>
    /// Used by SkillEffect, and formats values the same way as the local helper inside amount.
    /// </summary>
    private static string signed(double v, string unit) =>
        (v < 0 ? "−" : "+") + Math.Abs(v).ToString("0.#", CultureInfo.CurrentCulture) + unit;

    /// <summary>One bonus, with any qualification it carries.</summary>
    public static string Effect(EquipmentEffect effect, bool boosted)
    {
        // ValueIn chooses which value to show, depending on whether the effect is boosted.
        string text = stat(effect.Stat) + " " + amount(effect, effect.ValueIn(boosted));
        // When not boosted, the category-slot value is appended only if it differs from Value by
        // more than 1e-9. The tolerance keeps floating-point noise from adding the note.
        if (!boosted && Math.Abs(effect.CategoryValue - effect.Value) > 1e-9)
        {
            text += " " + Tr.L("(im passenden Platz {0})", amount(effect, effect.CategoryValue));
        }
        // The situational qualifier is appended after any slot note.
        if (effect.Situational)
        {
            text += " " + Tr.L("(nur im Stand)");
        }
        return text;
    }
}
