/*
 * Builds one row of skill tiles per crew role, followed by a final row for common skills. It
 * counts the tiles that are switched on and raises Changed when the selection changes. Every tile
 * receives the same changed callback. The setting flag lets Reset switch off many tiles but report
 * the change only once.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Die gewählten Besatzungs-Fertigkeiten, nach Rollen in Zeilen geordnet; jede Änderung der Auswahl wird gemeldet.
/// </summary>
public sealed partial class CrewSkillsViewModel : ObservableObject
{
    private List<CrewSkillTile> all = new();
    private bool setting;

    [ObservableProperty] public partial IReadOnlyList<CrewSkillRow> Rows { get; set; } = Array.Empty<CrewSkillRow>();
    [ObservableProperty] public partial bool HasSkills { get; set; }
    [ObservableProperty] public partial string CountText { get; set; } = "";
    [ObservableProperty] public partial bool Situational { get; set; }
    public event Action? Changed;

    /// <summary>Die eingeschalteten Fertigkeiten in der Reihenfolge der Zeilen.</summary>
    public IReadOnlyList<CrewSkill> Chosen => all.Where(t => t.IsOn).Select(t => t.Skill).ToList();

    public void SetSkills(IReadOnlyList<CrewSkill> skills, IReadOnlyList<CrewRole> roles,
        IReadOnlyDictionary<string, Bitmap> icons)
    {
        all = new List<CrewSkillTile>();
        var rows = new List<CrewSkillRow>();
        // CrewRole.Common is appended, so the common skills always form the last row, and a role
        // with no matching skills gets no row.
        foreach (var role in roles.Append(CrewRole.Common))
        {
            // OrderBy is stable, so skills with effects keep their input order, and only the
            // skills with no effects move behind them.
            var tiles = skills.Where(s => s.Role == role)
                .OrderBy(s => s.Effects.Count == 0 ? 1 : 0)   // Fertigkeiten ohne Wirkung ans Ende
                .Select(s => new CrewSkillTile(s, icons.GetValueOrDefault(s.Key), changed)).ToList();
            if (tiles.Count == 0) continue;
            all.AddRange(tiles);
            rows.Add(new CrewSkillRow(roleName(role), tiles));
        }
        Rows = rows;
        HasSkills = all.Count > 0;
        // Loading a new skill set refreshes the count but does not raise Changed.
        updateCount();
    }

    private static string roleName(CrewRole role) => role switch
    {
        CrewRole.Commander     => Tr.L("Kommandant"),
        CrewRole.Gunner        => Tr.L("Richtschütze"),
        CrewRole.Driver        => Tr.L("Fahrer"),
        CrewRole.Radioman => Tr.L("Funker"),
        CrewRole.Loader        => Tr.L("Ladeschütze"),
        _                      => Tr.L("Alle"),
    };

    private void changed()
    {
        // While Reset is clearing the tiles, each toggle is ignored here, so Reset's final call
        // reports just once.
        if (setting) return;
        updateCount();
        Changed?.Invoke();
    }

    private void updateCount()
        => CountText = all.Count(t => t.IsOn).ToString(System.Globalization.CultureInfo.CurrentCulture);

    [RelayCommand]
    private void Reset()
    {
        if (!all.Any(t => t.IsOn)) return;   // nichts eingeschaltet: keine Meldung nötig
        setting = true;                       // erst alle ausschalten, dann nur eine Meldung
        foreach (var t in all) t.IsOn = false;
        setting = false;
        changed();
    }

    partial void OnSituationalChanged(bool value)
    {
        // Toggling Situational only matters when a switched-on skill has a situational effect, so
        // otherwise it raises nothing.
        if (!all.Any(t => t.IsOn && t.Skill.Effects.Any(e => e.Situational))) return;
        Changed?.Invoke();
    }
}
