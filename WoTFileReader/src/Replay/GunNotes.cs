/*
 * Chooses at most one gun note by testing optional states one after another and returning the
 * first that applies. Each earlier source shadows all later ones. A null gun still allows a charge
 * note or a dual-shot note but ends the search before the burst and reload checks.
 */
using System.Globalization;
using WoTFileReader.Localization;

namespace WoTFileReader.Replay;

/// <summary>Ein Hinweis zur Kanone; <see cref="Ready"/> markiert einen bereiten Zustand.</summary>
public readonly record struct GunNote(string Text, bool Ready);

public static class GunNotes
{
    /// <summary>Der gerade passende Hinweis: eine laufende Ladung geht vor, danach in fester
    /// Reihenfolge Nachladestufe, Doppelschuss, Feuerstoß und zuletzt die Nachladeberechnung.</summary>
    public static GunNote? For(GunReloadSpec gun, ReloadState? reload, int? burstCharges,
        float? dualChargeLeft = null, BattleFuryState? fury = null, GunNote? charge = null)
    {
        if (charge is { } chargeNote) return chargeNote;
        // A fury state counts only when the gun has fury levels and its maximum equals them; it is
        // ready at the maximum level.
        if (fury is { } furyState && gun?.FuryLevels > 0 && furyState.MaxLevel == gun.FuryLevels)
            return new GunNote(Tr.L("Nachladestufe {0}/{1}, noch {2} s", furyState.Level, furyState.MaxLevel,
                furyState.Left.ToString("0.0", CultureInfo.CurrentCulture)), furyState.Level >= furyState.MaxLevel);
        if (dualChargeLeft is { } left)
            return new GunNote(Tr.L("Doppelschuss lädt auf {0} s", left.ToString("0.0", CultureInfo.CurrentCulture)), false);
        if (gun is null) return null;
        if (gun.BurstCharges > 0 && burstCharges is { } charges)
            return charges >= gun.BurstCharges
                ? new GunNote(Tr.L("Feuerstoß bereit"), true)
                : new GunNote(Tr.L("Feuerstoß {0}/{1}", charges, gun.BurstCharges), false);
        // A null reload, a ready reload, or one with no positive total gives no note; this also
        // keeps the division below from using a zero total.
        if (reload is not { IsReady: false, Total: > 0 })
            return null;
        // The progress is the share already reloaded: Total 10 and Remaining 3 give 0.7, which
        // passes LowChargeFrom 0.6 if more than LowChargeLast seconds remain.
        if (gun.LowChargeFrom > 0 && 1 - reload.Value.Remaining / reload.Value.Total >= gun.LowChargeFrom
                                  && reload.Value.Remaining > gun.LowChargeLast)
            return new GunNote(Tr.L("Schwacher Schuss möglich"), true);
        // This applies with one shell left when the total exceeds 1.5 times the intra-clip time;
        // IntraClip 2 requires a total above 3 s.
        if (gun.ExtraShotPenalty > 0 && reload.Value.Shells == 1 && reload.Value.Total > gun.IntraClip * 1.5f)
            return new GunNote(Tr.L("Zusatzschuss möglich, +{0} s", gun.ExtraShotPenalty.ToString("0.#", CultureInfo.CurrentCulture)), true);
        return null;
    }
}
