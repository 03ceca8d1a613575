using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Avalonia.Media;

using WoTFileReader.Armor;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Localization;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

// Builds the visualization's data for our own tank: ammo, consumables, and the condition of
// modules and crew as far as the replay's names allow them to be read.
public static class OwnPanel
{
    public static Replay3DOwn Build(OwnVehicleState state, OwnVehicleNames names, ReplayTankModel tank, bool destroyed = false)
    {
        List<OwnSlot> ammo = state.Shells.Select(s => {
            string label = shellName(s.Item, names), qty = s.Quantity.ToString("N0", CultureInfo.CurrentCulture);
            bool current = s.Item == state.LoadedShell;
            // The next round is tagged only when it differs from the loaded one, so one shell is
            // never both current and next.
            string order = s.Item == state.NextShell && s.Item != state.LoadedShell ? Tr.L("als Nächstes") : null;
            return new OwnSlot(label, qty, AppColors.Text, current, order);
        }).ToList();
        List<OwnSlot> consumables = state.Consumables.Select(c => consumable(c, names)).ToList();

        // Conditions keyed by the panel's module and crew keys.
        Dictionary<string, DeviceCondition> conditions = new();
        List<(string Name, IBrush Color)> extra = new();
        if (state.HasDevices && names != null)
        {
            foreach (var (item, condition) in state.Damaged)
            {
                // Only extras named "...Health" carry a module or crew condition, and the key is
                // that name without the suffix, e.g. "engineHealth" becomes "engine". Indices past
                // the name list are skipped.
                if (item >= names.Extras.Count || !names.Extras[item].EndsWith("Health", StringComparison.Ordinal)) continue;
                // Normal is never stored, so a missing key means the part is intact.
                if (condition != DeviceCondition.Intact)
                    conditions[names.Extras[item][..^"Health".Length]] = condition;
            }
            // Module lines follow the order of Modules, not the order the replay reports damage
            // in.
            foreach (var (key, name) in Modules)
                if (conditions.TryGetValue(key, out var condition))
                    extra.Add((condition == DeviceCondition.Destroyed ? Tr.L("{0} zerstört", name) : Tr.L("{0} beschädigt", name), condition == DeviceCondition.Destroyed ? Bad : Warning));
            if (tank != null)
                foreach (string member in tank.Crew.Where(c => conditions.ContainsKey(c)))
                    extra.Add((Tr.L("{0} verwundet", crewLabel(member, tank.Crew)), Bad));
        }
        // Destroyed is decided by the caller: every module and crew member is then marked destroyed.
        if (destroyed && state.HasDevices && names != null)
        {
            // This overrides whatever the replay reported for each part.
            foreach (var (key, _) in Modules)
                conditions[key] = DeviceCondition.Destroyed;
            foreach (string member in tank?.Crew ?? Array.Empty<string>())
                conditions[member] = DeviceCondition.Destroyed;
            extra.Clear(); // the roster below says who is dead
        }

        // A tank without a turret drive shows none, unless a condition for it was reported.
        bool withTurretDrive = (tank?.HasTurretDrive ?? true) || conditions.ContainsKey("turretRotator");
        return new Replay3DOwn(ammo, consumables, conditions, extra, state.HasDevices && names != null, withTurretDrive);
    }

    // The shell's kind and caliber when the names are known; otherwise the generic "Granate".
    private static string shellName(int item, OwnVehicleNames names) =>
        names?.Shells.TryGetValue(item, out OwnShellName shell) == true
            ? $"{shell.Kind} · {shell.Caliber.ToString("0.#", CultureInfo.CurrentCulture)} mm"
            : Tr.L("Granate");

    // The roster reads by role, numbered when duplicated: "Fahrer", "Fahrer 2".
    private static string crewLabel(string member, IReadOnlyList<string> crew)
    {
        // Strips a trailing 1 or 2, so "driver2" reads as role "driver".
        string role = member.TrimEnd('1', '2');
        string name = role switch { "commander" => Tr.L("Kommandant"), "driver" => Tr.L("Fahrer"), "gunner" => Tr.L("Richtschütze"), "loader" => Tr.L("Ladeschütze"), "radioman" => Tr.L("Funker"), _ => role };
        // The suffix is the member's last character, which only makes sense for keys ending in a
        // digit.
        return crew.Count(c => c.TrimEnd('1', '2') == role) > 1 ? $"{name} {member[^1]}" : name;
    }

    private static OwnSlot consumable(ConsumableState state, OwnVehicleNames names)
    {
        string name = names?.Consumables.GetValueOrDefault(state.Item) ?? Tr.L("Verbrauchsgut");
        return state.Condition switch
        {
            ConsumableCondition.Cooling => new OwnSlot(name, $"{MathF.Ceiling(state.Remaining):0} s", Warning, false, null),
            ConsumableCondition.Used => new OwnSlot(name, Tr.L("verbraucht"), AppColors.Muted, false, null),
            _ => new OwnSlot(name, Tr.L("bereit"), Good, false, null),
        };
    }

    public static readonly IBrush Good = new SolidColorBrush(Color.Parse("#7fcf4f")), Warning = new SolidColorBrush(Color.Parse("#f2c94c")), Bad = new SolidColorBrush(Color.Parse("#e0533f"));

    /// <summary>
    /// Keys must equal the replay's extra names minus "Health", including the track's "0".
    /// </summary>
    private static readonly (string Key, string Name)[] Modules =
        {
            ("engine", Tr.L("Motor")), ("ammoBay", Tr.L("Munitionslager")), ("fuelTank", Tr.L("Kraftstofftank")), ("radio", Tr.L("Funkgerät")),
            ("gun", Tr.L("Kanone")), ("turretRotator", Tr.L("Turmantrieb")), ("surveyingDevice", Tr.L("Optik")),
            ("leftTrack0", Tr.L("Kette links")), ("rightTrack0", Tr.L("Kette rechts")),
        };
}
