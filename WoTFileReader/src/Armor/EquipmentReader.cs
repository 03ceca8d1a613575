using System.Globalization;
using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// <summary>
/// Reads optional equipment (<c>xml/item_defs/vehicles/&lt;nat&gt;/optional_devices_*.xml</c>),
/// the fitting slots (<c>vehicles/&lt;tag&gt;.xml/supplySlots</c>) and the per-vehicle
/// overrides (<c>vehicles/&lt;tag&gt;.xml/optDevsOverrides</c>), and packs it into a
/// <see cref="VehicleEquipmentOptions"/>. A script value gives a base and an upgraded
/// figure (<c>valueByLevel</c>).
/// </summary>
public static partial class EquipmentReader
{
    /// <summary>Effect attributes an optional device can set (client: <c>xml/script_engine_v2/equipment_utils.xml</c>).</summary>
    private static readonly Dictionary<string, EquipmentStat> Attributes = new(StringComparer.Ordinal)
    {
        ["miscAttrs/crewLevelIncrease"] = EquipmentStat.CrewLevel,
        ["miscAttrs/gunReloadTimeFactor"] = EquipmentStat.Reload,
        ["miscAttrs/gunAimingTimeFactor"] = EquipmentStat.AimTime,
        ["miscAttrs/multShotDispersionFactor"] = EquipmentStat.Accuracy,
        ["miscAttrs/additiveShotDispersionFactor"] = EquipmentStat.Dispersion,
        ["miscAttrs/circularVisionRadiusFactor"] = EquipmentStat.ViewRange,
        ["miscAttrs/enginePowerFactor"] = EquipmentStat.EnginePower,
        ["miscAttrs/forwardMaxSpeedKMHTerm"] = EquipmentStat.ForwardSpeed,
        ["miscAttrs/backwardMaxSpeedKMHTerm"] = EquipmentStat.BackwardSpeed,
        ["miscAttrs/turretRotationSpeed"] = EquipmentStat.TurretTraverse,
        ["miscAttrs/healthFactor"] = EquipmentStat.Health,
        ["miscAttrs/chassisHealthFactor"] = EquipmentStat.ChassisHealth,
        ["miscAttrs/chassisRepairSpeedFactor"] = EquipmentStat.ChassisRepairSpeed,
        ["miscAttrs/ammoBayHealthFactor"] = EquipmentStat.AmmoBayHealth,
        ["miscAttrs/fuelTankHealthFactor"] = EquipmentStat.FuelTankHealth,
        ["miscAttrs/engineHealthFactor"] = EquipmentStat.EngineHealth,
        ["miscAttrs/fireStartingChanceFactor"] = EquipmentStat.FireChance,
        ["miscAttrs/repairSpeedFactor"] = EquipmentStat.RepairSpeed,
    };

    private static readonly Dictionary<string, EquipmentCategory> Categories = new(StringComparer.Ordinal)
    {
        ["firepower"] = EquipmentCategory.Firepower,
        ["survivability"] = EquipmentCategory.Survivability,
        ["mobility"] = EquipmentCategory.Mobility,
        ["stealth"] = EquipmentCategory.Stealth,
    };

    private static readonly string[] VehicleTypes = ["lightTank", "mediumTank", "heavyTank", "AT-SPG", "SPG"];

    /// <summary>
    /// Reads one vehicle's optional equipment. <paramref name="usage"/> adds the popular and
    /// legendary loadouts; without it <see cref="VehicleEquipmentOptions.Popular"/> is empty and
    /// <see cref="VehicleEquipmentOptions.Legendary"/> is <see langword="null"/>.
    /// </summary>
    public static VehicleEquipmentOptions Read(
        PackedXmlNode devices, PackedXmlNode vehicle, PackedXmlNode listEntry,
        PackedXmlNode slotTypes, Func<string?, string?> text,
        string vehicleTag, EquipmentUsageFiles? usage = null)
    {
        // When the level is missing it counts as 0 for the vehicle filters.
        int level = (int?)VehicleArmorLoader.ParseNumber(listEntry?.Child("level")?.Value) ?? 0;
        var roleTags = Words(listEntry?.Child("tags")?.Value);
        var overrides = vehicle.Child("optDevsOverrides");

        var items = new List<EquipmentItem>();
        // Devices without a script are never read, since readItem relies on it being present.
        foreach (var node in devices.Children.Where(c => c.Child("script") is not null))
        {
            // A device that fails to read is logged and skipped, so the rest of the list still
            // loads.
            try
            {
                if (!FitsVehicle(node.Child("vehicleFilter"), level, roleTags))
                    continue;
                if (readItem(node, overrides, text) is { } item)
                    items.Add(item);
            }
            catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
            {
                ErrorLog.Write($"Ausrüstung {node.Name}", ex);
            }
        }
        // One descriptor per archetype, variant and level is kept.
        items = items
            .GroupBy(i => (i.Archetype, i.Kind, i.Level))
            .Select(g => g.First())
            .ToList();

        var baseOptions = new VehicleEquipmentOptions(
            readSlots(vehicle, slotTypes),
            items,
            Array.Empty<PopularLoadout>(),
            null,
            null);
        if (usage is null)
            return baseOptions;

        string usageTag = vehicleTag;
        string? fallbackFrom = null;
        // The fallback vehicle's statistics stand in only when this tank has no row of its own.
        // FallbackFrom records that vehicle so it can be shown.
        if (!HasRows(usage.Usage, vehicleTag)
            && FallbackVehicle(usage.FallbackXml, level, roleTags) is { } fallback)
        {
            usageTag = fallback;
            fallbackFrom = fallback;
        }
        return baseOptions with
        {
            // Loadouts naming an item the tank cannot take are left out.
            Popular = usage.Usage is null ? [] : ReadPopular(usage.Usage, usageTag)
                .Where(p => p.Installed.All(name => baseOptions.ItemFor(name) != null)).ToList(),
            Legendary = usage.Legendary is null ? [] : ReadPopular(usage.Legendary, usageTag)
                .Where(p => p.Installed.All(name => baseOptions.ItemFor(name) != null)).ToList(),
            FallbackFrom = fallbackFrom,
        };
    }

    /// <summary>
    /// The leading line break means a match on the very first line of the text is not found. The
    /// trailing ';' stops a tag from matching a longer tag that begins with it.
    /// </summary>
    private static bool HasRows(string? csv, string vehicleTag) =>
        csv is not null && csv.Contains($"\n{vehicleTag};", StringComparison.Ordinal);

    /// <summary>Which slots allot optional equipment (<c>item_defs/vehicles/common/components/slots.xml</c>:
    /// type <c>optionalDevice</c>), in the tank's order.</summary>
    private static List<EquipmentCategory> readSlots(PackedXmlNode vehicle, PackedXmlNode? slotTypes)
    {
        var byId = new Dictionary<string, PackedXmlNode>(StringComparer.Ordinal);
        // If a slot id appears twice, the first entry is kept. Entries with an empty id are
        // ignored.
        foreach (var slot in slotTypes?.Child("slots")?.Children ?? [])
        {
            string? id = slot.ChildText("id")?.Trim();
            if (id is { Length: > 0 })
                byId.TryAdd(id, slot);
        }
        var result = new List<EquipmentCategory>();
        foreach (string supply in Words(vehicle.Child("supplySlots")?.Value))
        {
            // Supply slots that are unknown or are not optional-device slots are skipped, so the
            // result holds only the equipment slots.
            if (!byId.TryGetValue(supply, out var slot))
                continue;
            if (slot.ChildText("type")?.Trim() != "optionalDevice")
                continue;
            // The slot's first listed category counts.
            result.Add(Words(slot.Child("categories")?.Value)
                .Select(c => Categories.GetValueOrDefault(c))
                .FirstOrDefault());
        }
        return result;
    }

    private static EquipmentItem? readItem(PackedXmlNode node, PackedXmlNode? overrides, Func<string?, string?> text)
    {
        var script = node.Child("script")!;
        string kind = script.Value?.ToString()?.Trim() ?? "";

        var effects = new List<EquipmentEffect>();
        foreach (var factor in script.Child("factors")?.Children ?? [])
        {
            // Attributes missing from the table are dropped without notice.
            if (!Attributes.TryGetValue(factor.ChildText("attribute")?.Trim() ?? "", out var stat))
                continue;
            var (value, maxLevel) = byLevel(factor.Child("valueByLevel")?.Value);
            effects.Add(new(stat, factor.ChildText("type")?.Trim() == "add", value, maxLevel));
        }
        // Rotation mechanisms act on the hull traverse through trackRotateSpeedFactor.
        if (kind.EndsWith("RotationMechanisms", StringComparison.Ordinal)
            && script.Child("trackRotateSpeedFactor") is { } rotate)
        {
            var (value, maxLevel) = byLevel(rotate.Value);
            effects.Add(new(EquipmentStat.HullTraverse, false, value, maxLevel));
        }
        // Grousers: the hull traverse takes the inverse of rotationFactor,
        // the terrain resistance takes rollingFrictionFactor.
        if (kind == "Grousers")
        {
            var (rotation, rotationMax) = byLevel(script.Child("rotationFactor")?.Value);
            var (friction, frictionMax) = byLevel(script.Child("rollingFrictionFactor")?.Value);
            // The traverse figure is stored as its inverse, for example 0.8 gives 1.25. The check
            // above keeps the division away from zero.
            if (rotation > 0 && rotationMax > 0)
                effects.Add(new(EquipmentStat.HullTraverse, false, 1 / rotation, 1 / rotationMax));
            if (friction > 0)
                effects.Add(new(EquipmentStat.TerrainResistance, false, friction, frictionMax));
        }
        // The Stereoscope binoculars scale the vision circle of a stationary tank.
        if (kind == "Stereoscope" && script.Child("circularVisionRadius") is { } vision)
        {
            var (value, maxLevel) = byLevel(vision.Value);
            effects.Add(new(EquipmentStat.ViewRange, false, value, maxLevel, true));
        }
        // Camouflage Net and Low Noise Tracks: the net's bonus alone acts on a stationary tank.
        // The figure lives in the tank's optDevsOverrides.
        if (kind.EndsWith("CamouflageNet", StringComparison.Ordinal)
            || kind.EndsWith("LowNoiseTracks", StringComparison.Ordinal))
        {
            // The override is looked up under the device's full name first and then under its name
            // without the tier suffix.
            var bonus = overrides?.Child(node.Name)?.Child("invisibilityBonus")
                ?? overrides?.Child(WithoutTier(node.Name))?.Child("invisibilityBonus");
            var (share, maxLevel) = byLevel(bonus?.Value);
            if (share > 0)
            {
                // The camouflage net adds to the stationary figure only, while low-noise tracks
                // add the same share both when standing and when moving.
                bool stillOnly = kind.EndsWith("CamouflageNet", StringComparison.Ordinal);
                effects.Add(new(EquipmentStat.CamoStill, true, share, maxLevel, stillOnly));
                if (!stillOnly)
                    effects.Add(new(EquipmentStat.CamoMoving, true, share, maxLevel));
            }
        }

        var tagList = Words(node.Child("tags")?.Value);
        // The family is the first 'installed' incompatibility tag, else the first tag, else the
        // device name.
        string family = Words(node.Child("incompatibleTags")?.Child("installed")?.Value).FirstOrDefault()
            ?? tagList.FirstOrDefault()
            ?? node.Name;
        var (tierKind, tier) = variantOf(tagList);
        string archetype = node.ChildText("archetype")?.Trim() is { Length: > 0 } a
            ? a
            : WithoutTier(node.Name);
        var categories = Words(node.Child("categories")?.Value)
            .Select(c => Categories.GetValueOrDefault(c))
            .Where(c => c != EquipmentCategory.None).ToList();
        string iconName = node.ChildText("icon")?.Trim() ?? archetype;
        // For a path value, only the text before the first space counts, reduced to its file name,
        // so "a/b/icon.png x" gives "icon".
        if (iconName.Contains('/'))
            iconName = Path.GetFileNameWithoutExtension(iconName.Split(' ')[0]);

        return new(node.Name, text(node.ChildText("userString")?.Trim()) ?? node.Name,
            archetype, family, iconName, tierKind, tier, categories,
            VehicleArmorLoader.ParseNumber(script.Child("weight")?.Value) ?? 0, effects);
    }

    /// <summary>Variant beneath the shared frame: a Modernized upgrade (<c>modernized_1…5</c>),
    /// Deluxe or a trophy item (<c>trophyBasic</c> Basic, <c>trophyUpgraded</c> Upgraded).</summary>
    private static (EquipmentKind Kind, int Tier) variantOf(List<string> tags)
    {
        // A parsable modernized tag wins over every other tag, so "modernized_3" gives tier 3.
        // After that the order is deluxe, then upgraded trophy, then basic trophy.
        foreach (string tag in tags)
            if (tag.StartsWith("modernized_", StringComparison.Ordinal)
                && int.TryParse(tag.AsSpan("modernized_".Length), CultureInfo.InvariantCulture, out int tier))
                return (EquipmentKind.Modernized, tier);
        if (tags.Contains("deluxe"))
            return (EquipmentKind.Deluxe, 0);
        if (tags.Contains("trophyUpgraded"))
            return (EquipmentKind.TrophyUpgraded, 0);
        if (tags.Contains("trophyBasic"))
            return (EquipmentKind.TrophyBasic, 0);
        return (EquipmentKind.Standard, 0);
    }

    /// <summary>The family's name without its tier suffix (<c>enhanced_gun_handling_tier2</c>).</summary>
    private static string WithoutTier(string name)
    {
        int index = name.LastIndexOf("_tier", StringComparison.Ordinal);
        // Only the last "_tier" counts, and a name that begins with it stays whole.
        return index > 0 ? name[..index] : name;
    }

    /// <summary>The vehicle must match any <c>include</c> variant and no <c>exclude</c> variant.</summary>
    private static bool FitsVehicle(PackedXmlNode? filter, int level, IReadOnlyList<string> tags)
    {
        if (filter is null)
            return true;
        var includes = filter.Children.Where(c => c.Name == "include").SelectMany(c => c.Children).ToList();
        // With no include variants, every vehicle passes. Any matching exclude variant rules the
        // vehicle out.
        if (includes.Count > 0 && !includes.Any(v => matches(v, level, tags)))
            return false;
        return !filter.Children.Where(c => c.Name == "exclude").SelectMany(c => c.Children)
            .Any(v => matches(v, level, tags));
    }

    /// <summary>One filter variant: the level within <c>minLevel</c>..<c>maxLevel</c> (each optional) and every
    /// tag it lists among the vehicle's tags.</summary>
    private static bool matches(PackedXmlNode variant, int level, IReadOnlyList<string> tags) =>
        level >= (VehicleArmorLoader.ParseNumber(variant.Child("minLevel")?.Value) ?? 0)
        && level <= (VehicleArmorLoader.ParseNumber(variant.Child("maxLevel")?.Value) ?? int.MaxValue)
        && Words(variant.Child("tags")?.Value).All(tags.Contains);

    /// <summary>The Standard analogue from <c>optional_devices_fallback_usage.xml</c>: the first
    /// <c>fallback</c> entry (<c>vehicle</c>, <c>level</c>, <c>tags</c>) whose level is the tank's and whose
    /// tags are all among its tags; <c>null</c> without the file or a match.</summary>
    private static string? FallbackVehicle(string? fallbackXml, int level, List<string> roleTags)
    {
        if (fallbackXml is null)
            return null;
        return System.Xml.Linq.XElement.Parse(fallbackXml).Elements("fallback")
            .FirstOrDefault(f => ((string?)f.Element("level"))?.Trim() == level.ToString(CultureInfo.InvariantCulture)
                && Words((string?)f.Element("tags")).All(roleTags.Contains))
            ?.Element("vehicle")?.Value.Trim();
    }

    /// <summary>A script value: the first figure as base, the second as the upgraded one
    /// (a single figure stands for both).</summary>
    private static (double Value, double MaxLevelValue) byLevel(object? raw)
    {
        // Words that do not parse are dropped, and figures past the second are ignored. "0.9 0.85"
        // gives (0.9, 0.85), and no figures give (0, 0), which callers treat as absent.
        var values = Words(raw)
            .Select(w => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? v : double.NaN)
            .Where(v => !double.IsNaN(v))
            .ToList();
        return values.Count switch
        {
            0 => (0, 0),
            1 => (values[0], values[0]),
            _ => (values[0], values[1]),
        };
    }

    private static List<string> Words(object? value) =>
        value?.ToString()?.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];

    /// <summary>Parses the usage statistics CSV: <c>vehicle;tag;…;percent</c>, highest first.</summary>
    public static IReadOnlyList<PopularLoadout> ReadPopular(string csv, string vehicleTag)
    {
        var loadouts = new List<PopularLoadout>();
        foreach (string line in csv.Split('\n'))
        {
            // Trimming removes a trailing '\r'. A row needs a tag, at least one item cell and a
            // percent. Empty item cells are dropped, and a percent that does not parse skips the
            // row.
            string[] cells = line.Trim().Split(';');
            if (cells.Length >= 3 && cells[0] == vehicleTag
                && double.TryParse(cells[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
            {
                loadouts.Add(new PopularLoadout(
                    cells[1..^1].Where(p => p.Length > 0).ToList(), percent));
            }
        }
        // The sort is stable, so equal percents keep their file order.
        return loadouts.OrderByDescending(p => p.Percent).ToList();
    }

    /// <summary>
    /// Assigns the chosen items to the tank's slots: every permutation of the slot order is
    /// tried and the one with the most category matches wins, an item fitting fewer
    /// categories weighing slightly more; ties keep the earlier order.
    /// </summary>
    public static IReadOnlyList<FittedEquipment> Fit(
        IReadOnlyList<EquipmentItem> chosen, IReadOnlyList<EquipmentCategory> slots)
    {
        // Each item takes the slot at its permuted index, and indexes from slots.Count upward are
        // free places without a category. That lets more items than slots, or fewer, still be
        // placed. The search costs span! orders, so four slots try 24.
        int span = Math.Max(slots.Count, chosen.Count);
        var best = chosen
            .Select((item, i) => new FittedEquipment(item, false, i))
            .ToList();
        double bestScore = -1;
        foreach (var order in permutations([.. Enumerable.Range(0, span)]))
        {
            var fitted = chosen.Select((item, i) => new FittedEquipment(
                item, order[i] < slots.Count && item.Fits(slots[order[i]]), order[i])).ToList();
            // A category match scores 1 + 1/(10 × category count). An item with one category
            // scores 1.1 and one with two scores 1.05, so the narrower item gets the matching
            // slot.
            double score = fitted.Where(f => f.CategorySlot)
                .Sum(f => 1 + 1.0 / (10 * f.Item.Categories.Count));
            // A new order must beat the best by more than 1e-9, so among equal scores the first
            // order produced wins. Starting at -1 lets the first order always be taken.
            if (score > bestScore + 1e-9)
                (best, bestScore) = (fitted, score);
        }
        return best;
    }

    /// <summary>
    /// Orders come out with the lowest index first, so the first one yielded is the identity order
    /// 0, 1, 2 and so on.
    /// </summary>
    private static IEnumerable<List<int>> permutations(List<int> items)
    {
        if (items.Count <= 1)
        {
            yield return items;
            yield break;
        }
        for (int i = 0; i < items.Count; i++)
        {
            var rest = items.Where((_, j) => j != i).ToList();
            foreach (var tail in permutations(rest))
                yield return [items[i], .. tail];
        }
    }
}
