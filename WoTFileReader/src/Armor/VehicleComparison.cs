using WoTFileReader.Localization;

namespace WoTFileReader.Armor;

/// <summary>
/// Turns two tanks plus the (optional) shell chosen for each into the
/// grouped rows of the comparison dialog. Kept free of any screen code so the
/// selection of stats can be tested.
///
/// Shell stats belong together with their shell: comparing two tanks with two
/// different ammo types would otherwise mix kinetic damage and HE damage in one
/// column.
/// </summary>
public static class VehicleComparison
{
    public static IReadOnlyList<CompareGroup> Build(VehicleSpecs a, ShellSpec? shellA, VehicleSpecs b, ShellSpec? shellB)
    {
        // Groups that came out empty are dropped entirely so the dialog never
        // shows a bare, header-only row (for example "Mit Mechanik" when neither
        // tank has one).
        return new List<CompareGroup>
        {
            new(Tr.L("Feuerkraft"), firepower(a, shellA, b, shellB)),
            strongest(a, shellA, b, shellB),
            new(Tr.L("Mobilität"), mobility(a, b)),
            new(Tr.L("Überleben"), survival(a, b)),
            new(Tr.L("Sonstiges"), other(a, b)),
        }.Where(g => g.Rows.Count > 0).ToList();
    }

    private static List<CompareRow> firepower(VehicleSpecs a, ShellSpec? sa, VehicleSpecs b, ShellSpec? sb)
    {
        var rows = new List<CompareRow>();
        Shell(Tr.L("Schaden"), s => s.Damage, "0", "hp", BetterWhen.Higher);
        Shell(Tr.L("Durchschlag"), s => s.Penetration, "0", "mm", BetterWhen.Higher);
        Shell(Tr.L("auf 500 m"), s => s.Penetration500, "0", "mm", BetterWhen.Higher, indent: true);
        add(rows, Tr.L("Schaden pro Minute"), sa is null ? null : a.Dpm(sa), sb is null ? null : b.Dpm(sb), "N0", "", BetterWhen.Higher);

        Both(Tr.L("Feuerrate"), s => s.RateOfFire, "0.##", Tr.L("Schuss/min"), BetterWhen.Higher);
        add(rows, Tr.L("Nachladezeit"), fastest(a), fastest(b), "0.##", "s",
            magazine(a) == magazine(b) ? BetterWhen.Lower : BetterWhen.Neutral);
        add(rows, Tr.L("Magazin"), magazine(a) > 1 ? a.ClipSize : null, magazine(b) > 1 ? b.ClipSize : null, "0", Tr.L("Schuss"), BetterWhen.Neutral);
        add(rows, Tr.L("Doppelkanone"), a.DualGun is null ? null : a.ClipSize, b.DualGun is null ? null : b.ClipSize, "0", Tr.L("Rohre"), BetterWhen.Neutral);
        add(rows, Tr.L("Hitze je Schuss"), a.Overheat is null ? null : a.Overheat.HeatPerShot * 100, b.Overheat is null ? null : b.Overheat.HeatPerShot * 100, "0.#", "%", BetterWhen.Lower);

        Both(Tr.L("Zielzeit"), s => s.AimTime, "0.##", "s", BetterWhen.Lower);
        Both(Tr.L("Streuung auf 100 m"), s => s.Accuracy, "0.###", "m", BetterWhen.Lower);
        Both(Tr.L("Fahren"), s => s.DispersionMoving, "0.##", "", BetterWhen.Lower, indent: true);
        Both(Tr.L("Wannendrehung"), s => s.DispersionHullTraverse, "0.##", "", BetterWhen.Lower, indent: true);
        Both(Tr.L("Turmdrehung"), s => s.DispersionTurretTraverse, "0.##", "", BetterWhen.Lower, indent: true);
        Both(Tr.L("nach dem Schuss"), s => s.DispersionAfterShot, "0.##", "", BetterWhen.Lower, indent: true);
        Both(Tr.L("Senkwinkel"), s => s.Depression.Front, "0.#", "°", BetterWhen.Higher);
        Both(Tr.L("Höhenwinkel"), s => s.Elevation.Front, "0.#", "°", BetterWhen.Higher);

        Shell(Tr.L("Modulschaden"), s => s.ModuleDamage, "0", "hp", BetterWhen.Higher);
        Shell(Tr.L("Kaliber"), s => s.Caliber, "0", "mm", BetterWhen.Neutral);
        Shell(Tr.L("Geschossgeschwindigkeit"), s => s.Speed, "N0", "m/s", BetterWhen.Higher);
        Both(Tr.L("Munition"), s => s.AmmoCapacity, "0", Tr.L("Schuss"), BetterWhen.Higher);
        Shell(Tr.L("Preis je Granate"), s => s.Price, "N0", "Credits", BetterWhen.Lower);
        return rows;

        void Both(string label, Func<VehicleSpecs, double> value, string format, string unit, BetterWhen better, bool indent = false)
            => add(rows, label, value(a), value(b), format, unit, better, indent);

        void Shell(string label, Func<ShellSpec, double> value, string format, string unit, BetterWhen better, bool indent = false)
            => add(rows, label, sa is null ? null : value(sa), sb is null ? null : value(sb), format, unit, better, indent);
    }

    private static CompareGroup strongest(VehicleSpecs a, ShellSpec? sa, VehicleSpecs b, ShellSpec? sb)
    {
        var ma = MechanicStates.Strongest(a, sa);
        var mb = MechanicStates.Strongest(b, sb);
        if (ma is null && mb is null)
            return new CompareGroup(Tr.L("Mit Mechanik"), Array.Empty<CompareRow>());

        // Never compare a tank's own base values against a mechanic state: for
        // a tank without one, the base values are also the strongest state.
        var ga = ma?.Specs ?? a;
        var gb = mb?.Specs ?? b;
        var rows = new List<CompareRow>();
        add(rows, Tr.L("Schaden"), sa is null ? null : ma?.DamageOf(sa) ?? sa.Damage, sb is null ? null : mb?.DamageOf(sb) ?? sb.Damage, "0", "hp", BetterWhen.Higher);
        add(rows, Tr.L("Schaden pro Minute"), sa is null ? null : ma?.Dpm(sa) ?? a.Dpm(sa), sb is null ? null : mb?.Dpm(sb) ?? b.Dpm(sb), "N0", "", BetterWhen.Higher);
        add(rows, Tr.L("Feuerrate"), ga.RateOfFire, gb.RateOfFire, "0.##", Tr.L("Schuss/min"), BetterWhen.Higher);
        add(rows, Tr.L("Nachladezeit"), fastest(ga), fastest(gb), "0.##", "s",
            magazine(a) == magazine(b) ? BetterWhen.Lower : BetterWhen.Neutral);
        add(rows, Tr.L("Zielzeit"), ga.AimTime, gb.AimTime, "0.##", "s", BetterWhen.Lower);
        add(rows, Tr.L("Streuung auf 100 m"), ga.Accuracy, gb.Accuracy, "0.###", "m", BetterWhen.Lower);
        add(rows, Tr.L("Fahren"), ga.DispersionMoving, gb.DispersionMoving, "0.##", "", BetterWhen.Lower, indent: true);
        add(rows, Tr.L("Wannendrehung"), ga.DispersionHullTraverse, gb.DispersionHullTraverse, "0.##", "", BetterWhen.Lower, indent: true);
        add(rows, Tr.L("Turmdrehung"), ga.DispersionTurretTraverse, gb.DispersionTurretTraverse, "0.##", "", BetterWhen.Lower, indent: true);
        return new CompareGroup(Tr.L("Mit Mechanik: {0} / {1}", ma?.Title ?? "–", mb?.Title ?? "–"), rows);
    }

    private static List<CompareRow> mobility(VehicleSpecs a, VehicleSpecs b)
    {
        var rows = new List<CompareRow>();
        Both(Tr.L("vorwärts"), s => s.SpeedForward, "0.#", "km/h", BetterWhen.Higher);
        Both(Tr.L("rückwärts"), s => s.SpeedReverse, "0.#", "km/h", BetterWhen.Higher);
        Both(Tr.L("Leistungsgewicht"), s => s.SpecificPower, "0.##", Tr.L("PS/t"), BetterWhen.Higher);
        Both(Tr.L("Motorleistung"), s => s.EnginePower, "N0", Tr.L("PS"), BetterWhen.Higher);
        Both(Tr.L("Gewicht"), s => s.Weight, "0.##", "t", BetterWhen.Neutral);

        // Three speeds per tank: hard, medium and soft ground.
        string[] terrains = { Tr.L("hart"), Tr.L("mittel"), Tr.L("weich") };
        for (int i = 0; i < terrains.Length; i++)
            add(rows, Tr.L("Höchstgeschwindigkeit") + ": " + terrains[i],
                At(a.EffectiveSpeed, i), At(b.EffectiveSpeed, i), "0.#", "km/h", BetterWhen.Higher);

        Both(Tr.L("Wannendrehung"), s => s.HullTraverse, "0.##", "°/s", BetterWhen.Higher);
        Both(Tr.L("Turmdrehung"), s => s.TurretTraverse, "0.##", "°/s", BetterWhen.Higher);
        return rows;

        void Both(string label, Func<VehicleSpecs, double> value, string format, string unit, BetterWhen better, bool indent = false)
            => add(rows, label, value(a), value(b), format, unit, better, indent);
    }

    private static List<CompareRow> survival(VehicleSpecs a, VehicleSpecs b)
    {
        var rows = new List<CompareRow>();
        add(rows, Tr.L("Lebenspunkte"), a.Health, b.Health, "N0", "hp", BetterWhen.Higher);

        // Per facing, not a "weakest spot" statement: the panel you are aiming at
        // is what matters, and a comparison cannot know where you want to shoot.
        string[] facings =
        {
            Tr.L("Wanne vorn"),
            Tr.L("Wanne Seite"),
            Tr.L("Wanne Heck"),
        };
        string[] turretFacings =
        {
            Tr.L("Turm vorn"),
            Tr.L("Turm Seite"),
            Tr.L("Turm Heck"),
        };
        for (int i = 0; i < facings.Length; i++)
            add(rows, facings[i], At(a.HullArmor, i), At(b.HullArmor, i), "0.#", "mm", BetterWhen.Higher);
        // A turret value of 0 or less is not armor, and comparing it as 0 mm
        // would put those tanks at the bottom.
        for (int i = 0; i < turretFacings.Length; i++)
            add(rows, turretFacings[i], positive(At(a.TurretArmor, i)), positive(At(b.TurretArmor, i)), "0.#", "mm", BetterWhen.Higher);

        add(rows, Tr.L("Kettenpanzerung"), a.TrackArmor, b.TrackArmor, "0.#", "mm", BetterWhen.Higher);
        add(rows, Tr.L("Kette"), a.TrackHealth, b.TrackHealth, "0", "hp", BetterWhen.Higher);
        add(rows, Tr.L("Reparaturzeit"), a.TrackRepairTime, b.TrackRepairTime, "0.##", "s", BetterWhen.Lower, indent: true);
        add(rows, Tr.L("Munitionslager"), a.AmmoRackHealth, b.AmmoRackHealth, "0", "hp", BetterWhen.Higher);
        add(rows, Tr.L("Motor"), a.EngineHealth, b.EngineHealth, "0", "hp", BetterWhen.Higher);
        add(rows, Tr.L("Brandgefahr"), a.EngineFireChance * 100, b.EngineFireChance * 100, "0.##", "%", BetterWhen.Lower, indent: true);
        return rows;
    }

    private static List<CompareRow> other(VehicleSpecs a, VehicleSpecs b)
    {
        var rows = new List<CompareRow>();
        add(rows, Tr.L("Sichtweite"), a.ViewRange, b.ViewRange, "0.#", "m", BetterWhen.Higher);
        add(rows, Tr.L("Funkreichweite"), a.RadioRange, b.RadioRange, "0", "m", BetterWhen.Higher);
        add(rows, Tr.L("Tarnung stehend"), a.CamoStill * 100, b.CamoStill * 100, "0.##", "%", BetterWhen.Higher);
        add(rows, Tr.L("nach dem Schuss"), a.CamoStill * a.CamoAfterShot * 100, b.CamoStill * b.CamoAfterShot * 100, "0.##", "%", BetterWhen.Higher, indent: true);
        add(rows, Tr.L("Tarnung fahrend"), a.CamoMoving * 100, b.CamoMoving * 100, "0.##", "%", BetterWhen.Higher);
        add(rows, Tr.L("nach dem Schuss"), a.CamoMoving * a.CamoAfterShot * 100, b.CamoMoving * b.CamoAfterShot * 100, "0.##", "%", BetterWhen.Higher, indent: true);
        // A Gold price and a credit price cannot be compared as one number.
        if (a.BuyPriceIsGold == b.BuyPriceIsGold)
            add(rows, Tr.L("Kaufpreis"), positive(a.BuyPrice), positive(b.BuyPrice), "N0", a.BuyPriceIsGold ? "Gold" : "Credits", BetterWhen.Neutral);
        return rows;
    }

    // Dash rather than disappear: a column of dashes next to a value reads as
    // "not possible" (unlimited reverse gear), a silently dropped row as missing data.
    private static void add(List<CompareRow> rows, string label, double? a, double? b,
        string format, string unit, BetterWhen better, bool indent = false)
    {
        // The row only goes when neither tank has the value.
        if (a is null && b is null)
            return;
        rows.Add(new CompareRow(label, a, b, format, unit, better, indent));
    }

    private static int magazine(VehicleSpecs s) => s.DualGun is null ? s.ClipSize : 1;

    private static double? fastest(VehicleSpecs s)
    {
        if (s.Overheat is not null) return null;
        return fastestReload(s);
    }

    private static double? fastestReload(VehicleSpecs s) => s.ReloadTimes.Count > 0 ? s.ReloadTimes.Min() : null;

    private static double? At(IReadOnlyList<double> values, int index) => index < values.Count ? values[index] : null;

    private static double? positive(double? value) => value > 0 ? value : null;
}
