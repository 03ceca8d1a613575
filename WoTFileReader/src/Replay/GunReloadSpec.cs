using System;
using System.Collections.Generic;
using System.Linq;
using WoTFileReader.Armor;

namespace WoTFileReader.Replay
{
    // A gun's reload mechanics, taken from the vehicle's specs rather than a single reload number:
    // clip guns with an intra-clip time, auto-loaders with a per-shell time schedule, dual-barrel
    // guns with a shared salvo lock, burst guns with an intra-burst time, twin guns with their own
    // reload time, plus heat, low-charge, extra-shot penalty and crew-level modes.
    public sealed record GunReloadSpec(
        float Reload,
        float IntraClip,
        int ClipSize,
        /// <summary>Per-shell times within a clip (missing shells 1..N; last repeats), null for a gun with a single reload time.</summary>
        IReadOnlyList<float> ShellTimes = null,
        float SalvoLock = 0f,
        /// <summary>True for a dual-barrel gun.</summary>
        bool DualGun = false,
        /// <summary>Heat model (null when the gun has none).</summary>
        OverheatSpec Overheat = null,
        TemperatureGunSpec Temperature = null,
        /// <summary>Shells per burst; 1 = no burst cadence.</summary>
        int BurstSize = 1,
        float IntraBurst = 0f,
        /// <summary>Reload time of a twin gun.</summary>
        float TwinReload = 0f,
        /// <summary>Burst-gun charge count.</summary>
        int BurstCharges = 0,
        /// <summary>Low-charge reload interval.</summary>
        float LowChargeFrom = 0f,
        float LowChargeLast = 0f,
        /// <summary>Additive seconds for an extra shot.</summary>
        float ExtraShotPenalty = 0f,
        /// <summary>Fury crew levels.</summary>
        int FuryLevels = 0,
        /// <summary>Charge Shot crew levels.</summary>
        int ChargeShotLevels = 0,
        /// <summary>Keys of the vehicle's mechanics.</summary>
        IReadOnlyList<string> Mechanics = null,
        /// <summary>Surge mode charge count; 0 when inactive.</summary>
        int SurgeCharges = 0)
    {
        /// <summary>True for auto-loaders: a per-shell time schedule is present.</summary>
        public bool AutoReload => ShellTimes is { Count: > 0 };

        /// <summary>Time for the Nth shell of the current clip (1-based count of missing shells): the last entry repeats.</summary>
        public float ShellTime(int missing) =>
            ShellTimes is { Count: > 0 } times
                ? times[Math.Clamp(missing - 1, 0, times.Count - 1)]
                : Reload;

        /// <summary>
        /// Builds the spec from the vehicle's specs, or returns null when no reload times are
        /// listed. A single reload time gives a plain gun. With more than one, the whole list
        /// becomes the per-shell schedule, and its first entry is also Reload. For example, [3,
        /// 2.5, 2] gives Reload 3, ShellTime(1) = 3, ShellTime(2) = 2.5, and ShellTime(5) = 2.
        /// </summary>
        public static GunReloadSpec From(VehicleSpecs specs)
        {
            // Returning null here keeps ReloadTimes[0] below from being read on an empty list, so
            // callers must handle a null spec.
            if (specs.ReloadTimes.Count == 0) return null;
            // DualGun is set from whether the specs carry dual-gun data at all, and SalvoLock
            // falls back to 0 when they don't. Only the mechanic keys are kept.
            return new GunReloadSpec(
                Reload: (float)specs.ReloadTimes[0],
                IntraClip: (float)specs.IntraClip,
                ClipSize: specs.ClipSize,
                ShellTimes: specs.ReloadTimes.Count > 1
                    ? specs.ReloadTimes.Select(t => (float)t).ToList()
                    : null,
                SalvoLock: (float)(specs.DualGun?.ReloadLock ?? 0),
                DualGun: specs.DualGun != null,
                Overheat: specs.Overheat,
                Temperature: specs.TemperatureGun,
                BurstSize: specs.BurstSize,
                IntraBurst: (float)specs.IntraBurst,
                TwinReload: (float)specs.TwinGunReload,
                BurstCharges: specs.BurstCharges,
                LowChargeFrom: (float)specs.LowChargeFrom,
                LowChargeLast: (float)specs.LowChargeLast,
                ExtraShotPenalty: (float)specs.ExtraShotPenalty,
                FuryLevels: specs.FuryLevels,
                ChargeShotLevels: specs.ChargeShotLevels,
                Mechanics: specs.Mechanics.Select(m => m.Key).ToList(),
                SurgeCharges: specs.SurgeCharges);
        }
    }

    // What is currently being loaded for a player. Remaining counts down to 0 when ready; Total is
    // the cycle length. Measured tells whether the value was recorded. Shells is the readiness count,
    // null when unknown. ShellRemaining and ShellTotal carry an auto-loader's per-shell countdown;
    // null and zero for anything else. DualGun marks a dual-barrel gun.
    public readonly record struct ReloadState(
        float Remaining, float Total, bool Measured,
        int? Shells, int? ClipSize,
        float? ShellRemaining = null, float ShellTotal = 0f,
        bool DualGun = false)
    {
        /// <summary>
        /// Any value at or below zero counts as ready, so a countdown that overshoots past 0 still
        /// reads as loaded.
        /// </summary>
        public bool IsReady => Remaining <= 0f;
    }
}
