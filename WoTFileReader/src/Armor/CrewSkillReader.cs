/*
 * Builds the crew skill list from the `skills` children of a tankmen node. Each child becomes a
 * CrewSkill whose role comes from its name prefix, whose display name and short description come
 * from the supplied text lookup, and whose per-level stat effects come from a fixed table keyed by
 * the same name. A missing `skills` section yields an empty list.
 */
using System.Buffers.Binary;
using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// <summary>The crew skills, read from the `skills` section of the tankmen definitions.</summary>
public static class CrewSkillReader
{
    /// <summary>
    /// The text lookup resolves keys of the form "#crew_perks:&lt;skill&gt;/name" and
    /// "#crew_perks:&lt;skill&gt;/shortDescription", and may return null for a key it lacks.
    /// </summary>
    public static IReadOnlyList<CrewSkill> Read(PackedXmlNode tankmen, Func<string, string?> text)
    {
        var result = new List<CrewSkill>();
        // A tankmen node without a `skills` child gives no skills rather than an error.
        var skills = tankmen.Child("skills")?.Children
                     ?? new List<PackedXmlNode>();
        foreach (var node in skills)
        {
            // The prefix match is ordinal and case-sensitive, so names with none of the listed
            // prefixes, such as "brotherhood", keep the Common role.
            var role = CrewRole.Common;
            foreach (var (prefix, value) in Prefixes.Where(p => node.Name.StartsWith(p.Prefix, StringComparison.Ordinal)))
                role = value;
            // The name falls back to the raw node name when the lookup returns null, and a skill
            // absent from Effects gets an empty effect array instead of null.
            result.Add(new CrewSkill(
                node.Name, role,
                text($"#crew_perks:{node.Name}/name") ?? node.Name,
                Description(text($"#crew_perks:{node.Name}/shortDescription")),
                Effects.GetValueOrDefault(node.Name) ?? Array.Empty<SkillEffect>()));
        }
        return result;
    }

    /// <summary>A skill's `shortDescription`.</summary>
    public static string? Description(string? raw)
    {
        // Trims, drops one leading '@' and trims again, then turns empty into null: " @ Fast
        // reload " gives "Fast reload", while "@" or null gives null.
        string? value = raw?.Trim();
        if (value is { Length: > 0 } && value[0] == '@')
            value = value[1..].Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// These helpers build a SkillEffect with the Add flag false for mul and true for add, plus the
    /// per-level amount and the situational flag. The table below stores per-level amounts as
    /// fractions, so camouflage's 0.8 / 100 is 0.008 per level. Keys are compared ordinally, and
    /// case matters.
    /// </summary>
    private static SkillEffect mul(EquipmentStat stat, double perLevel, bool situational = false) => new(stat, false, perLevel, situational);
    private static SkillEffect add(EquipmentStat stat, double perLevel, bool situational = false) => new(stat, true, perLevel, situational);

    /// <summary>What each skill's level changes, the displayed percentage divided by
    /// its level.</summary>
    private static readonly Dictionary<string, SkillEffect[]> Effects = new(StringComparer.Ordinal)
    {
        ["brotherhood"] = [add(EquipmentStat.CrewLevel, 0.05)],
        ["camouflage"] = [mul(EquipmentStat.CamoFactor, 0.8 / 100)],
        ["repair"] = [mul(EquipmentStat.RepairSpeed, 0.8 / 100)],

        ["commander_eagleEye"] = [mul(EquipmentStat.ViewRange, 0.02 / 100)],
        ["commander_coordination"] = [mul(EquipmentStat.AimTime, -0.125 / 100, situational: true)],
        ["commander_emergency"] = [add(EquipmentStat.CrewLevel, 0.05, situational: true)],
        ["commander_holdLine"] = [add(EquipmentStat.CrewLevel, 0.05, situational: true)],
        ["commander_staySharp"] = [add(EquipmentStat.CrewLevel, 0.05, situational: true)],

        ["radioman_finder"] = [mul(EquipmentStat.ViewRange, 0.03 / 100)],
        ["radioman_threatSearch"] = [mul(EquipmentStat.ViewRange, 0.02 / 100, situational: true)],
        ["radioman_expert"] = [add(EquipmentStat.CrewLevel, 0.025, situational: true)],
        ["radioman_sideBySide"] = [add(EquipmentStat.CrewLevel, 0.025, situational: true)],

        ["driver_virtuoso"] = [mul(EquipmentStat.HullTraverse, 0.05 / 100)],
        ["driver_smoothDriving"] = [mul(EquipmentStat.DispersionMoving, -0.04 / 100)],
        ["driver_badRoadsKing"] = [new(EquipmentStat.TerrainMedium, false, 0.05 / 100, false),
                                   new(EquipmentStat.TerrainSoft, false, 1.0 / 100, false)],
        ["driver_motorExpert"] = [add(EquipmentStat.ForwardSpeed, 1.0 / 100), add(EquipmentStat.BackwardSpeed, 1.0 / 100)],
        ["driver_reliablePlacement"] = [mul(EquipmentStat.FireChance, -0.15 / 100), mul(EquipmentStat.ChassisHealth, 0.15 / 100)],
        ["driver_suspensionRepair"] = [mul(EquipmentStat.ChassisRepairSpeed, 0.15 / 100, situational: true)],
        ["driver_bulletproof"] = [add(EquipmentStat.CrewLevel, 0.05, situational: true)],

        ["gunner_smoothTurret"] = [mul(EquipmentStat.DispersionTurret, -0.075 / 100)],
        ["gunner_armorer"] = [mul(EquipmentStat.Accuracy, -0.015 / 100)],
        ["gunner_quickAiming"] = [mul(EquipmentStat.AimTime, -0.025 / 100), mul(EquipmentStat.TurretTraverse, 0.025 / 100)],
        ["gunner_focus"] = [mul(EquipmentStat.Accuracy, -0.035 / 100, situational: true)],
        ["gunner_loneWolf"] = [mul(EquipmentStat.Accuracy, -0.05 / 100, situational: true), mul(EquipmentStat.AimTime, -0.05 / 100, situational: true)],

        ["loader_desperado"] = [mul(EquipmentStat.Reload, -0.05 / 100, situational: true)],
        ["loader_melee"] = [mul(EquipmentStat.Reload, -0.025 / 100, situational: true)],
        ["loader_secondChance"] = [mul(EquipmentStat.Reload, -0.025 / 100, situational: true)],
        ["loader_magMastery"] = [mul(EquipmentStat.MagazineReload, -0.025 / 100)],
        ["loader_pedant"] = [mul(EquipmentStat.AmmoBayHealth, 0.25 / 100)],
        ["loader_perfectCharge"] = [mul(EquipmentStat.ShellVelocity, 0.1 / 100)],
    };

    /// <summary>
    /// No prefix here is the start of another, so at most one matches any name, and the loop in
    /// Read picks that one.
    /// </summary>
    private static readonly (string Prefix, CrewRole Role)[] Prefixes =
    [
        ("commander_", CrewRole.Commander),
        ("gunner_", CrewRole.Gunner),
        ("driver_", CrewRole.Driver),
        ("radioman_", CrewRole.Radioman),
        ("loader_", CrewRole.Loader),
    ];
}
