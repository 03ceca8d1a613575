using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>Whether a shot gets through, before the penetration roll.</summary>
public enum ShotForecast
{
    /// <summary>No plate on the ray, or no penetration.</summary>
    None,
    /// <summary>The main armour is surely penetrated.</summary>
    Sure,
    /// <summary>The main armour may be penetrated, depending on the roll.</summary>
    Risky,
    /// <summary>The penetration left cannot get through the main armour.</summary>
    NotEnoughPen,
    /// <summary>Stopped before the main armour: a ricochet, or the penetration spent.</summary>
    Blocked,
}

/// <summary>
///   Forecasts whether a shot gets through the layers it crosses, each plate's
///   effective thickness compared with the penetration left when it is met.
/// </summary>
public static class ShotForecasts
{
    public const double RandomAdjustment = 0.5;
    /// <summary>Plate margin at or below which the penetration is sure.</summary>
    public const double SureShare = 0.875;
    /// <summary>Plate margin from which the penetration falls short.</summary>
    public const double BlockedShare = 1.125;

    /// <summary>How many times its effective thickness a plate takes from HE's penetration.</summary>
    public const double HeShieldFactor = 3;

    public const float TraceBack = 0.1f, TraceForward = 20f;

    public static ShotForecast Of(ShellKind shell, double caliber, double penetration,
                                  IReadOnlyList<ArmorLayer> layers)
    {
        // An empty list or no penetration forecasts None.
        if (layers.Count == 0 || penetration <= 0) return ShotForecast.None;

        var driving = penetration;
        var into    = false;
        var after   = 0.0;

        foreach (var l in layers)
        {
            var plate = l.Plate;
            if (plate.Kind == PlateKind.Module) continue;   // modules take no pen

            // r is the gap from the previous plate's far side to this hit. It is only counted once
            // HEAT has gone into a plate.
            var r = into && l.Distance > after ? l.Distance - after : 0;
            if (r > 0) driving *= Penetration.JetFactor(r);

            var hit = Penetration.Hit(plate.Thickness, l.Angle, caliber, shell);
            // A ricochet ends the shot only before HEAT has gone into a plate. Other shells never
            // set into, so they are checked for a ricochet at every plate.
            if (!into && hit.Ricochet) return ShotForecast.Blocked;

            // How the plate compares with the pen left, as a share of the full pen.
            var margin = driving > 0 ? 1 + (hit.Effective - driving) / penetration
                                     : double.PositiveInfinity;
            // For example, a penetration of 200 with 200 left against an effective 150 gives a
            // margin of 0.75, which is Sure. Against 240 it gives 1.2, which is NotEnoughPen. HE
            // on main armour is never NotEnoughPen.
            if (plate.Kind == PlateKind.Armor)
                return shell == ShellKind.HE ? (margin <= SureShare ? ShotForecast.Sure : ShotForecast.Risky)
                     : margin <= SureShare ? ShotForecast.Sure
                     : margin < BlockedShare ? ShotForecast.Risky : ShotForecast.NotEnoughPen;

            // HE that cannot get through this plate stops here.
            if (shell == ShellKind.HE && margin > BlockedShare) return ShotForecast.Blocked;

            // Otherwise the plate's effective thickness comes off the pen
            // (threefold for HE), and HEAT loses pen over the distance past it.
            if (driving > 0) driving -= hit.Effective * (shell == ShellKind.HE ? HeShieldFactor : 1);
            // Penetration that is spent falls through to Blocked.
            if (driving <= 0) break;

            // The far side lies at the plate's thickness times 0.001 past the hit.
            if (shell == ShellKind.HEAT) { into = true; after = l.Distance + plate.Thickness * 0.001; }
        }
        // Spent before any main armour.
        return ShotForecast.Blocked;
    }
}
