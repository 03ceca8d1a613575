using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// One skill's tile in a crew role's row; switching it on or off reports the change.
/// </summary>
public sealed partial class CrewSkillTile(CrewSkill skill, Bitmap? icon, Action changed) : ObservableObject
{
    public CrewSkill Skill { get; } = skill;
    public Bitmap? Icon { get; } = icon;
    public string Name => Skill.Name;

    /// <summary>Whether every one of the skill's effects applies only in certain situations.</summary>
    public bool IsSituational => Skill.Effects.Count > 0 && Skill.Effects.All(e => e.Situational);

    /// <summary>
    /// Rebuilt on every read. The last line is always either the stacking caveat, when a
    /// situational reload-time effect is present, or the full-training note.
    /// </summary>
    public string Tip
    {
        get
        {
            // The skill's name and description, then one line per effect it has on this tank.
            var lines = new List<string> { Skill.Name };
            if (!string.IsNullOrWhiteSpace(Skill.Description))
                lines.Add(Skill.Description);
            lines.AddRange(Skill.Effects.Select(e => EquipmentTexts.SkillEffect(e)
                + (e.Situational ? " " + Tr.L("(situativ)") : "")));
            // The track-damage note is added only when the skill has at least one effect; a skill
            // with none gets the placeholder line instead.
            if (Skill.Effects.Count == 0)
                lines.Add(Tr.L("Ändert keine der Fahrzeugwerte hier"));
            else if (Skill.Key == "driver_reliablePlacement")
                lines.Add(Tr.L("Im Spiel weniger Schaden am Fahrwerk; gezeigt wie bei tomato.gg als mehr Lebenspunkte der Kette"));
            // Whether several situational bonuses of this kind stack in battle is untested.
            if (Skill.Effects.Any(e => e.Stat == EquipmentStat.Reload && e.Situational))
                lines.Add(Tr.L("Ob mehrere solche Boni im Spiel zusammenzählen, ist nicht geprüft"));
            else
                lines.Add(Tr.L("Werte bei 100 % Ausbildung; gerechnet wird mit dem Stand der Rolle"));
            return string.Join("\n", lines);
        }
    }

    [ObservableProperty]
    private bool isOn;

    /// <summary>
    /// Runs only when the value actually changes, whether the user or code sets it.
    /// </summary>
    partial void OnIsOnChanged(bool value) => changed();
}

/// <summary>One role's row of skill tiles.</summary>
public sealed record CrewSkillRow(string Role, IReadOnlyList<CrewSkillTile> Skills);
