namespace WoTFileReader.Armor;

/// <summary>
/// A single entry from the barrel's <c>temperatureGunSpecs.states</c> list:
/// while the barrel is at or below <see cref="MaxTemperature"/> this dispersion factor applies.
/// </summary>
/// <param name="MaxTemperature">Upper temperature bound of this state.</param>
/// <param name="DispersionFactor">Dispersion multiplier applied while the barrel is in this state.</param>
public sealed record ThermalStateSpec(double MaxTemperature, double DispersionFactor);

/// <summary>
/// The barrel's <c>temperatureGunSpecs</c> block: per-shot heating, idle cooling, and a
/// list of temperature states that map the current heat to a weapon dispersion factor.
/// </summary>
public sealed record TemperatureGunSpec(
    double HeatPerShot,
    double CoolingDelay,
    double CoolingPerSec,
    IReadOnlyList<ThermalStateSpec> States)
{
    /// <summary>Highest heat value the barrel can sustain (last state's upper bound).</summary>
    public double MaxTemperature => States.Count > 0 ? States[^1].MaxTemperature : 100.0;

    /// <summary>Dispersion factor at the given temperature (reads states in order; last as fallback).</summary>
    public double DispersionAt(double temperature)
    {
        foreach (ThermalStateSpec state in States)
        {
            // The first state whose bound is at or above the temperature wins, so states are
            // expected in ascending order; a temperature exactly on a bound takes that state's
            // factor.
            if (temperature <= state.MaxTemperature)
                return state.DispersionFactor;
        }

        // Above every bound the last state's factor applies; an empty list gives 1.0, leaving
        // dispersion unchanged.
        return States.Count > 0 ? States[^1].DispersionFactor : 1.0;
    }
}

/// <summary>
/// Overheat burst spec of the magazine loader — shots per overheat, cooling times,
/// and the sustained rate.
/// </summary>
/// <param name="ShotInterval">Seconds between consecutive shots.</param>
/// <param name="HeatPerShot">Heat added per shot.</param>
/// <param name="CoolingTime">Seconds needed to dissipate one unit of heat. Time to cool to level X = (heat - X) × CoolingTime.</param>
/// <param name="CoolingDelay">Idle cooling delay after firing stops before heat starts dissipating.</param>
/// <param name="OverheatDuration">Seconds of reload once heat reaches 1.0.</param>
public sealed record OverheatSpec(
    double ShotInterval,
    double HeatPerShot,
    double CoolingTime,
    double CoolingDelay,
    double OverheatDuration)
{
    /// <summary>
    /// Keeps an exact quotient that lands a hair above an integer from rounding up to one shot too
    /// many.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Minimum shots fired — from ready to the moment of overheat. At the
    /// exact boundary (heat reaches 1.0) the gun stops firing.
    /// </summary>
    public int ShotsToOverheat =>
        HeatPerShot > 0
            ? (int)Math.Ceiling(1.0 / HeatPerShot - Epsilon)
            : 0;

    /// <summary>
    /// Sustained rate per minute if the player keeps the trigger held —
    /// burst-of-N shots then wait for full cooldown, repeat.
    /// </summary>
    public double SustainedRate
    {
        get
        {
            // Fires one shot short of overheat, so OverheatDuration never enters the cycle;
            // HeatPerShot of 0 still gives a burst of 1.
            int burst = Math.Max(1, ShotsToOverheat - 1);
            // Example: interval 0.5, delay 1, heat 0.25 (burst 3), CoolingTime 2 gives a cycle of
            // 1 + 1 + 1.5 = 3.5 s and 180 / 3.5 ≈ 51.4 shots per minute.
            double cycle = (burst - 1) * ShotInterval
                         + CoolingDelay
                         + burst * HeatPerShot * CoolingTime;
            return cycle > 0 ? 60.0 * burst / cycle : 0.0;
        }
    }
}
