using System.Buffers.Binary;
using System.Linq;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay;

/// <summary>
/// Zustand des eigenen Fahrzeugs: Munition, Ladespeicher, beschädigte Module und Verbrauchsmittel am gewählten Zeitpunkt.
/// </summary>
public sealed record OwnVehicleState(
    IReadOnlyList<ShellState> Shells,
    int? LoadedShell,
    int? NextShell,
    IReadOnlyDictionary<int, DeviceCondition> Damaged,
    IReadOnlyList<ConsumableState> Consumables,
    bool HasDevices);

/// <summary>Ermittelt den Zustand des eigenen Fahrzeugs zu beliebigen Zeitpunkten aus dessen Protokoll.</summary>
public sealed class OwnVehicleTimeline
{
    /// <summary>
    /// Events up to two seconds before a respawn are still counted as part of the new life.
    /// </summary>
    private const float RespawnLead = 2f;
    // Einträge mit der Kennung 11 in den unteren vier Bits sind Verbrauchsmittel.
    private const int ConsumableKind = 11;
    /// <summary>
    /// Stage 6 means cooling down and stage 0 means gone. At and the constructor rely on these two
    /// values.
    /// </summary>
    private const int StageCooling = 6, StageGone = 0;

    private OwnVehicleLog log;
    private IReadOnlyList<float> respawns;

    public OwnVehicleTimeline(OwnVehicleLog log, IReadOnlyList<float> respawns = null)
    {
        this.log = log;
        this.respawns = respawns;
        // Only the first entry of each item in log order decides whether it starts with a negative
        // quantity. The result holds times only, so it is not tied to one item.
        clearedAt = log.Ammo
            .Where(a => (a.Item & 15) == ConsumableKind)
            .GroupBy(a => a.Item).Where(g => g.First().Quantity < 0)
            .SelectMany(g => g)
            .Where(a => a.Stage == StageGone).Select(a => a.Time).ToHashSet();
    }

    // Zeitpunkte, an denen ein Verbrauchsmittel mit anfangs negativer Menge die Stufe 0 meldet.
    private readonly HashSet<float> clearedAt;

    /// <summary>Munition sowie Schäden und Verbrauchsmittel am gezeigten Zeitpunkt.</summary>
    public OwnVehicleState At(float time)
    {
        // Uses the last listed respawn not after time. With respawns 30 and 90 at time 100, events
        // before 88 are skipped.
        float floor = float.NegativeInfinity;
        foreach (float respawn in respawns ?? Array.Empty<float>())
            if (respawn <= time) floor = respawn - RespawnLead;

        // Zustand je Modul nach dem jeweils letzten Befehl.
        var damaged = new Dictionary<int, DeviceCondition>();
        foreach (var change in log.Devices)
        {
            // The break requires every log to be in ascending time order.
            if (change.Time > time) break;
            if (change.Time < floor) continue;
            if (DamageCodes.After(change.Code) is { } condition)
            {
                // Extra is the module key. A repair code removes the module, so the dictionary
                // holds only damaged or destroyed modules.
                if (condition == DeviceCondition.Intact) damaged.Remove(change.Extra);
                else damaged[change.Extra] = condition;
            }
        }

        // Das zuletzt geforderte Geschoss je Ladespeicher.
        int? loaded = null, next = null;
        foreach (var setting in log.Settings)
        {
            if (setting.Time > time) break;
            if (setting.Time < floor) continue;
            // Later settings overwrite earlier ones, so the last request per slot wins.
            if (setting.Next) next = setting.Shell; else loaded = setting.Shell;
        }

        // Letzter Stand je Eintrag, in der Reihenfolge der ersten Meldung.
        var order = new List<int>();
        var amount = new Dictionary<int, OwnAmmoChange>();
        var registered = new Dictionary<int, int>();
        var armed = new Dictionary<int, OwnAmmoChange>();
        foreach (var change in log.Ammo)
        {
            if (change.Time > time) break;
            if (change.Time < floor) continue;
            // Order follows the first report per item, and that order is kept in the result.
            if (!registered.ContainsKey(change.Item))
            {
                order.Add(change.Item);
                registered[change.Item] = change.Quantity;
            }

            var consumable = (change.Item & 15) == ConsumableKind;

            // Stufe 0 eines Verbrauchsmittels zu einem zurückgesetzten Zeitpunkt zählt nicht.
            if (consumable && change.Stage == StageGone && clearedAt.Contains(change.Time)) continue;

            // Bei Munition gilt die Menge 0 nach einem Bestand über 1 nicht.
            if (!consumable && change.Quantity == 0 &&
                amount.TryGetValue(change.Item, out var held) && held.Quantity > 1) continue;

            if (change.Stage == StageCooling) armed[change.Item] = change;
            amount[change.Item] = change;
        }

        var shells = new List<ShellState>();
        var consumables = new List<ConsumableState>();
        foreach (int id in order)
        {
            // An item whose every report was passed over is not shown.
            if (!amount.TryGetValue(id, out var change)) continue;
            if ((id & 15) != ConsumableKind)
            {
                shells.Add(new ShellState(id, change.Quantity));
                continue;
            }

            switch (change.Stage)
            {
                case StageCooling:
                    var cooldownStart = armed[id];
                    // A cooldown started at 40 with Total 60 has 30 left at time 70. Once this
                    // reaches 0 or less, the item counts as ready.
                    float left = cooldownStart.Time + cooldownStart.Total - time;
                    consumables.Add(left > 0
                        ? new ConsumableState(id, ConsumableCondition.Cooling, left)
                        : new ConsumableState(id, ConsumableCondition.Ready, 0));
                    break;
                default:
                    // Stage 0 with quantity 0 is unavailable. Any other stage except cooling
                    // counts as gone.
                    consumables.Add(new ConsumableState(id,
                        change.Stage == StageGone && change.Quantity == 0 ? ConsumableCondition.Unavailable : ConsumableCondition.Used, 0));
                    break;
            }
        }

        return new OwnVehicleState(shells, loaded, next, damaged, consumables, log.HasDevices);
    }
}

/// <summary>
/// Ordnet Schadenscodes dem Zustand eines Moduls nach dem Ereignis zu.
/// </summary>
public static class DamageCodes
{
    private static readonly int[] Critical = { 0, 3, 5, 9, 11, 13, 15, 21, 23 };
    private static readonly int[] Destroyed = { 1, 2, 4, 6, 7, 10, 12, 14, 17, 18, 22, 24 };
    private static readonly int[] Repaired = { 16, 19 };

    /// <summary>Zustand nach dem Befehl, oder <c>null</c> für Codes ohne Zustandsänderung.</summary>
    public static DeviceCondition? After(int code)
    {
        if (Array.IndexOf(Critical, code) >= 0) return DeviceCondition.Damaged;
        if (Array.IndexOf(Destroyed, code) >= 0) return DeviceCondition.Destroyed;
        if (Array.IndexOf(Repaired, code) >= 0) return DeviceCondition.Intact;
        return null;
    }
}
