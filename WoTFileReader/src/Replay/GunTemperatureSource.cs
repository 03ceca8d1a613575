using System;
using System.Collections.Generic;

namespace WoTFileReader.Replay;

/// <summary>Ein Messpunkt der Rohrtemperatur.</summary>
/// <param name="State"><see cref="Idle"/> bis <see cref="CoolingDelay"/>; in <see cref="Idle"/> und
/// <see cref="CoolingDelay"/> bleibt die Temperatur stehen.</param>
public readonly record struct GunTemperatureRecord(
    float Time,
    byte State,
    byte ThermalState,
    float Temperature,
    float RatePerSecond
)
{
    public const byte Idle = 0;
    public const byte Heating = 1;
    public const byte Cooling = 2;
    public const byte CoolingDelay = 3;

    public bool IsStatic => State is Idle or CoolingDelay;

    /// <summary>
    /// Heating and cooling run on from the sample at RatePerSecond, never backward, clamped to 0
    /// through max: 40 plus 2 s at 5 gives 50, cut to 45 when max is 45.
    /// </summary>
    public float At(float time, float max) =>
        IsStatic ? Temperature : Math.Clamp(Temperature + Math.Max(0, time - Time) * RatePerSecond, 0, max);
}

/// <summary>Eine Zeitreihe der Rohrtemperatur; <see cref="Key"/> unterscheidet die
/// Rohre eines Panzers.</summary>
public sealed record GunTemperatureSource(string Key, IReadOnlyList<GunTemperatureRecord> Records);
