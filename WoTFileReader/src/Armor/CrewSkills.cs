namespace WoTFileReader.Armor;

/// <summary>
///   What one skill level does to an equipment stat: an amount added per
///   level, or a factor of 1 + the per-level share times the level.
/// </summary>
public sealed record SkillEffect(EquipmentStat Stat, bool Add, double PerLevel,
                                 bool Situational = false)
{
    /// <summary>
    /// A PerLevel of 0.005 at level 100 gives 0.5 when added, or a factor of 1.5.
    /// </summary>
    public double At(double level) => Add ? PerLevel * level : 1 + PerLevel * level;
}

/// <summary>
///   A crew skill: its key, the crew role that holds it, its display name,
///   description and effects.
/// </summary>
public sealed record CrewSkill(string Key, CrewRole Role, string Name, string Description,
                               IReadOnlyList<SkillEffect> Effects);
