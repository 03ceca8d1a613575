/*
 * Builds the grouped label, value and unit rows of the technical panel from a vehicle's specs and
 * the shell it currently carries, and can mark each row with its change against an earlier set of
 * groups. Build puts the firepower, mobility and survival groups first, then one group per
 * mechanic that has values, each followed by indented rows for its states that differ from the
 * base build, and a miscellaneous group last. Every number is turned into culture-formatted text
 * here, so WithDeltas compares display strings through SpecDelta.Between rather than raw values.
 * WithDeltas pairs groups and rows by index and label, so the lists it compares must come from the
 * same Build.
 */
using System.Globalization;
using WoTFileReader.Armor;
using static WoTFileReader.Localization.Tr;

namespace WoTFileReader.App.ViewModels;

/// <summary>Zeilen und Gruppen des Technikbereichs — aus der Spezifikation des gewählten Panzers,
/// dem Wirkungssatz des Menüs und der Granate des Geschosspaars.</summary>
public static class VehicleSpecRows
{
    /// <summary>
    /// Formats with the current culture; the default "0.##" rounds to at most two decimals and
    /// drops trailing zeros, so 0.456 gives "0.46" and 3.0 gives "3", with a comma as decimal mark
    /// under a German culture.
    /// </summary>
    private static string n(double value, string format = "0.##") =>
        value.ToString(format, CultureInfo.CurrentCulture);

    /// <summary>
    /// Takes a fraction, not a percentage: 0.0563 gives "5.63", and the "%" sign is supplied
    /// separately as the row's unit.
    /// </summary>
    private static string percent(double share) => (share * 100).ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Each armour value gets at most one decimal and the values are joined in the given order, so
    /// [120, 80.5, 40] gives "120 / 80.5 / 40".
    /// </summary>
    private static string armor(IReadOnlyList<double> values) =>
        string.Join(" / ", values.Select(v => n(v, "0.#")));

    /// <summary>
    /// Every kind other than APCR, HEAT and HE falls through to the armour-piercing label.
    /// </summary>
    public static string ShellKindName(ShellKind kind) => kind switch
    {
        ShellKind.APCR => L("Hartkern"),
        ShellKind.HEAT => L("Hohlladung"),
        ShellKind.HE => L("Sprenggranate"),
        _ => L("Panzergranate"),
    };

    /// <summary>Beschriftung einer Granate in der Schiesseneinblendung.</summary>
    public static string ShellLabel(ShellSpec shell) =>
        $"{shell.Kind}{(shell.Premium ? " Premium" : "")} · {n(shell.Penetration, "0")} mm · {n(shell.Damage, "0")} hp";

    /// <summary>Die Zeilen des ausgewählten Fahrzeugs. Was im Menü gewählt ist, ist bereits eingerechnet,
    /// und die aktuell geführte Granate bestimmt die granatenbezogenen Werte — Schaden, Durchschlag auf 500 m,
    /// Schaden pro Minute und der mögliche Gesamtschaden.</summary>
    public static IReadOnlyList<SpecGroup> Build(VehicleSpecs specs, ShellSpec shell)
    {
        // The group order is fixed because WithDeltas matches groups by position; reordering here
        // would leave every later group without deltas.
        var groups = new List<SpecGroup>
        {
            new(L("Feuerkraft"), firepower(specs, shell), Icon: SpecIcons.Firepower),
            new(L("Mobilität"), mobility(specs), Icon: SpecIcons.Mobility),
            new(L("Überleben"), survival(specs), Icon: SpecIcons.Survival),
        };
        // The states are worked out once from the specs and then filtered per mechanic inside the
        // loop below.
        var states = MechanicStates.Of(specs);
        // A mechanic without values gets no group at all, so its states are not shown either.
        foreach (var mechanic in specs.Mechanics.Where(m => m.Values.Count > 0))
        {
            // Mechanic values are already text and are taken over unchanged with an empty unit.
            var rows = mechanic.Values.Select(v => new SpecRow(v.Label, v.Value, "")).ToList();
            // Zustände der Mechanik hängen ihre abweichenden Werte an
            foreach (var s in states.Where(s => s.MechanicKey == mechanic.Key))
                rows.AddRange(stateRows(specs, s, shell));
            // Each state row list starts with a heading row, so a mechanic with states always has
            // more rows than values.
            groups.Add(new(mechanic.Name, rows, mechanic.Summary, SpecIcons.Mechanic));
        }
        // price yields zero or one row, so the miscellaneous group's length varies between
        // vehicles. The after-shot camouflage is the product of the two shares: 0.2 standing and a
        // factor of 0.5 shows "10".
        groups.Add(new(L("Sonstiges"), [
            .. price(specs),
            new SpecRow(L("Sichtweite"), n(specs.ViewRange), "m"),
            new SpecRow(L("Funkreichweite"), n(specs.RadioRange), "m"),
            new SpecRow(L("Tarnung stehend"), percent(specs.CamoStill), "%"),
            new SpecRow(L("nach dem Schuss"), percent(specs.CamoStill * specs.CamoAfterShot), "%", Indent: true),
            new SpecRow(L("Tarnung fahrend"), percent(specs.CamoMoving), "%"),
            new SpecRow(L("nach dem Schuss"), percent(specs.CamoMoving * specs.CamoAfterShot), "%", Indent: true),
        ], Icon: SpecIcons.Other));
        return groups;
    }

    /// <summary>Die Werte eines Zustands, die sich gegenüber dem Grundbau ändern.</summary>
    private static IEnumerable<SpecRow> stateRows(VehicleSpecs b, MechanicState state, ShellSpec? shell)
    {
        // s holds the state's specs and b the base build; each check below shows a row only when
        // the two differ.
        var s = state.Specs;
        // The heading row has an empty value and is yielded even when no value below differs.
        yield return new SpecRow(L("{0} (ausgebaut)", state.Title), "", "");
        // Damage is compared with the shell's own damage, not with a value of the base build.
        if (shell is not null && differ(state.DamageOf(shell), shell.Damage))
            yield return new SpecRow(L("Schaden"), n(state.DamageOf(shell), "0"), "hp", Indent: true);
        // The reload lists are compared element by element with exact equality, not with differ's
        // tolerance; any difference in count or value shows the whole state list.
        if (!s.ReloadTimes.SequenceEqual(b.ReloadTimes))
            yield return new SpecRow(L("Nachladezeit"), string.Join(" / ", s.ReloadTimes.Select(r => n(r))), "s",
                Indent: true) { LowerIsBetter = true };
        if (differ(s.RateOfFire, b.RateOfFire))
            yield return new SpecRow(L("Feuerrate"), n(s.RateOfFire), L("Schuss/min"), Indent: true);
        // Damage per minute is compared between the state and the base for the same shell and
        // shown without decimals, with group separators.
        if (shell is not null && differ(state.Dpm(shell), b.Dpm(shell)))
            yield return new SpecRow(L("Schaden pro Minute"), n(state.Dpm(shell), "N0"), "", Indent: true);
        if (differ(s.AimTime, b.AimTime))
            yield return new SpecRow(L("Zielzeit"), n(s.AimTime), "s", Indent: true) { LowerIsBetter = true };
        if (differ(s.Accuracy, b.Accuracy))
            yield return new SpecRow(L("Streuung auf 100 m"), n(s.Accuracy, "0.###"), "m", Indent: true)
            { LowerIsBetter = true };
        if (differ(s.DispersionMoving, b.DispersionMoving))
            yield return new SpecRow(L("Streuung beim Fahren"), n(s.DispersionMoving), "", Indent: true)
            { LowerIsBetter = true };
        if (differ(s.DispersionHullTraverse, b.DispersionHullTraverse))
            yield return new SpecRow(L("Streuung beim Drehen der Wanne"), n(s.DispersionHullTraverse), "",
                Indent: true) { LowerIsBetter = true };
        if (differ(s.DispersionTurretTraverse, b.DispersionTurretTraverse))
            yield return new SpecRow(L("Streuung beim Drehen des Turms"), n(s.DispersionTurretTraverse), "",
                Indent: true) { LowerIsBetter = true };
    }

    /// <summary>Kaufpreis mit Währung, oder der Hinweis, dass der Panzer nicht im Verkauf ist.</summary>
    private static IEnumerable<SpecRow> price(VehicleSpecs s)
    {
        // The currency names are used as they stand and are not passed through L.
        var currency = s.BuyPriceIsGold ? "Gold" : "Credits";
        // A positive price gives a row with its currency, suffixed when not for sale. A price of
        // zero gives a text-only row if not for sale, and no row at all otherwise.
        if (s.BuyPrice > 0)
            yield return new SpecRow(L("Kaufpreis"), n(s.BuyPrice, "N0"),
                s.NotForSale ? L("{0}, nicht im Verkauf", currency) : currency);
        else if (s.NotForSale)
            yield return new SpecRow(L("Kaufpreis"), L("nicht im Verkauf"), "");
    }

    private static List<SpecRow> firepower(VehicleSpecs s, ShellSpec? shell)
    {
        var rows = new List<SpecRow>();
        // The shell's damage and penetration rows lead the group only when a shell is given.
        if (shell is not null)
        {
            rows.Add(new SpecRow(L("Schaden"), n(shell.Damage, "0"), "hp"));
            rows.Add(new SpecRow(L("Durchschlag"), n(shell.Penetration, "0"), "mm"));
            rows.Add(new SpecRow(L("auf 500 m"), n(shell.Penetration500, "0"), "mm", Indent: true));
        }
        // Guns with overheating get shot interval and heat rows in place of the reload rows.
        if (s.Overheat is { } oh)
        {
            // Überhitzer laden nicht nach
            rows.Add(new SpecRow(L("Zeit zwischen Schüssen"), n(oh.ShotInterval), "s"));
            // HeatPerShot is a fraction of the limit, so 0.125 shows "12.5".
            rows.Add(new SpecRow(L("Hitze je Schuss"), n(oh.HeatPerShot * 100, "0.#"), "%"));
            rows.Add(new SpecRow(L("Schüsse bis Überhitzung"), n(oh.ShotsToOverheat), L("Schuss"), Indent: true));
            rows.Add(new SpecRow(L("Abkühlen von 100 %"), n(oh.CoolingTime), "s", Indent: true));
            rows.Add(new SpecRow(L("Abkühlen ab"), n(oh.CoolingDelay), L("s nach dem Schuss"), Indent: true));
            rows.Add(new SpecRow(L("Sperre bei Überhitzung"), n(oh.OverheatDuration), "s", Indent: true));
        }
        else
        {
            // Several reload times appear in one row, e.g. [2.5, 3] as "2.5 / 3".
            rows.Add(new SpecRow(L("Nachladezeit"), string.Join(" / ", s.ReloadTimes.Select(r => n(r))), "s")
            { LowerIsBetter = true });
            // The extra twin-shot reload row appears only for a positive value.
            if (s.TwinGunReload > 0)
                rows.Add(new SpecRow(L("nach dem Doppelschuss"), n(s.TwinGunReload), "s", Indent: true)
                { LowerIsBetter = true });
        }
        // Temperature rows need no overheat, at least one temperature state and a positive
        // maximum; the last condition keeps the division below away from zero.
        if (s.Overheat is null && s.TemperatureGun is { } t && t.States is { Count: > 0 } && t.MaxTemperature > 0)
        {
            var maxTemp = t.MaxTemperature;
            // Heat per shot as a share of the maximum: 30 of 200 shows "15".
            rows.Add(new SpecRow(L("Hitze je Schuss"), n(t.HeatPerShot / maxTemp * 100, "0.#"), "%"));
            // Cooling from full takes the maximum over the cooling rate: 200 at 40 per second
            // shows "5"; a rate of zero or less shows "0".
            rows.Add(new SpecRow(L("Abkühlen von 100 %"), n(t.CoolingPerSec > 0 ? maxTemp / t.CoolingPerSec : 0, "0.##"), "s", Indent: true));
            rows.Add(new SpecRow(L("Abkühlen ab"), n(t.CoolingDelay, "0.##"), L("s nach dem Schuss"), Indent: true));
            // The first and last states give the cold and hot dispersion factors; with a single
            // state both ends show the same factor.
            rows.Add(new SpecRow(L("Streuung kalt bis heiß"), $"×{n(t.States[0].DispersionFactor, "0.00")} … ×{n(t.States[^1].DispersionFactor, "0.00")}", "", Indent: true));
        }
        // A dual gun takes precedence over the magazine rows, and ClipSize is then shown as the
        // number of barrels.
        if (s.DualGun is { } dual)
        {
            rows.Add(new SpecRow(L("Doppelkanone"), n(s.ClipSize), L("Rohre")));
            rows.Add(new SpecRow(L("Zeit bis zum zweiten Rohr"), n(dual.RateTime), "s", Indent: true));
            rows.Add(new SpecRow(L("Aufladen Doppelschuss"), n(dual.ChargeTime), "s", Indent: true));
            rows.Add(new SpecRow(L("Sperre nach Doppelschuss"), n(dual.ReloadLock), "s", Indent: true));
        }
        else if (s.ClipSize > 1)
        {
            rows.Add(new SpecRow(L("Magazin"), n(s.ClipSize), L("Schuss")));
            // The time between shots in the magazine is shown only when the clip holds more than
            // one burst: clip 4 with burst 2 shows it, clip 2 with burst 2 does not.
            if (s.ClipSize > s.BurstSize)
                rows.Add(new SpecRow(L("Zeit im Magazin"), n(s.IntraClip), "s", Indent: true)
                { LowerIsBetter = true });
        }
        if (s.BurstSize > 1)
        {
            rows.Add(new SpecRow(L("Feuerstoß"), n(s.BurstSize), L("Schuss")));
            rows.Add(new SpecRow(L("Zeit im Feuerstoß"), n(s.IntraBurst), "s", Indent: true));
        }
        rows.Add(new SpecRow(L("Feuerrate"), n(s.RateOfFire), L("Schuss/min")));
        rows.Add(new SpecRow(L("Zielzeit"), n(s.AimTime), "s") { LowerIsBetter = true });
        rows.Add(new SpecRow(L("Streuung auf 100 m"), n(s.Accuracy, "0.###"), "m") { LowerIsBetter = true });
        if (shell is not null)
            rows.Add(new SpecRow(L("Schaden pro Minute"), n(s.Dpm(shell), "N0"), ""));
        // A heading row with an empty value; the five indented dispersion factors below belong to
        // it.
        rows.Add(new SpecRow(L("Streuung durch"), "", ""));
        rows.Add(new SpecRow(L("Fahren"), n(s.DispersionMoving), "", Indent: true) { LowerIsBetter = true });
        rows.Add(new SpecRow(L("Wannendrehung"), n(s.DispersionHullTraverse), "", Indent: true)
        { LowerIsBetter = true });
        rows.Add(new SpecRow(L("Turmdrehung"), n(s.DispersionTurretTraverse), "", Indent: true)
        { LowerIsBetter = true });
        rows.Add(new SpecRow(L("nach dem Schuss"), n(s.DispersionAfterShot), "", Indent: true)
        { LowerIsBetter = true });
        rows.Add(new SpecRow(L("beschädigte Kanone"), n(s.DispersionDamaged), "", Indent: true)
        { LowerIsBetter = true });
        // pitch adds the hull's extra angle and the lowest point of the curve.
        rows.Add(new SpecRow(L("Senkwinkel"), pitch(s.Depression, s.HullDepression), "°"));
        rows.Add(new SpecRow(L("Höhenwinkel"), pitch(s.Elevation, s.HullElevation), "°"));
        // ein voll drehender Turm bekommt keine Zeile für den Richtbereich
        if (s.HullAimsYaw)
            rows.Add(new SpecRow(L("Richtbereich"), L("über die Wanne"), ""));
        else if (s.TurretYawMax - s.TurretYawMin < 359)
            rows.Add(new SpecRow(L("Richtbereich"),
                $"{n(s.TurretYawMin, "+0;-0;0")} … {n(s.TurretYawMax, "+0;-0;0")}", "°"));
        // Module damage, calibre, shell speed and range appear only with a shell.
        if (shell is not null)
        {
            rows.Add(new SpecRow(L("Modulschaden"), n(shell.ModuleDamage, "0"), "hp"));
            rows.Add(new SpecRow(L("Kaliber"), n(shell.Caliber, "0"), "mm"));
            rows.Add(new SpecRow(L("Geschossgeschwindigkeit"), n(shell.Speed, "N0"), "m/s"));
            rows.Add(new SpecRow(L("Reichweite"), n(shell.MaxDistance, "0"), "m"));
        }
        // The ammunition count is always shown; the potential damage below is indented under it
        // and needs a shell.
        rows.Add(new SpecRow(L("Munition"), n(s.AmmoCapacity), L("Schuss")));
        if (shell is not null)
        {
            rows.Add(new SpecRow(L("möglicher Schaden"), n(s.PotentialDamage(shell), "N0"), "hp", Indent: true));
            rows.Add(new SpecRow(L("Preis je Granate"), n(shell.Price, "N0"), "Credits"));
        }
        return rows;
    }

    /// <summary>Der Winkel vorn, mit dem Zusatz der Wanne, und der kleinste Winkel der Kurve, wenn er darunter liegt.</summary>
    private static string pitch(PitchCurve curve, double hull)
    {
        // A positive hull angle is appended as an addition: front 8 and hull 2 give "8 + 2".
        var front = n(curve.Front, "0.##");
        if (hull > 0)
            front += $" + {n(hull, "0.##")}";
        // Without curve points the lowest value equals the front, so no minimum is added. With a
        // lowest point of 5 the example above becomes "8 + 2 (min. 5)".
        var low = curve.Points.Count > 0 ? curve.Points.Min(p => p.Pitch) : curve.Front;
        return low < curve.Front ? $"{front} (min. {n(low, "0.##")})" : front;
    }

    private static List<SpecRow> mobility(VehicleSpecs s)
    {
        var rows = new List<SpecRow>
        {
            new(L("Geschwindigkeit"), "", ""),
            new(L("vorwärts"), n(s.SpeedForward), "km/h", Indent: true),
            new(L("rückwärts"), n(s.SpeedReverse), "km/h", Indent: true),
            new(L("Leistungsgewicht"), n(s.SpecificPower), L("PS/t")),
            new(L("Motorleistung"), n(s.EnginePower, "N0"), L("PS")),
        };
        // Weight is the one mobility row marked lower-is-better besides terrain resistance.
        rows.Add(new SpecRow(L("Gewicht"), n(s.Weight), "t") { LowerIsBetter = true });
        // Each terrain list adds a heading and three indented rows, or nothing if it is too short.
        addTerrain(rows, L("Höchstgeschwindigkeit"), s.EffectiveSpeed, "km/h");
        addTerrain(rows, L("Wannendrehung effektiv"), s.EffectiveTraverse, "°/s");
        addTerrain(rows, L("Bodenwiderstand"), s.TerrainResistance, "",
            lowerIsBetter: true);
        rows.Add(new SpecRow(L("Wannendrehung"), n(s.HullTraverse), "°/s"));
        rows.Add(new SpecRow(L("Turmdrehung"), n(s.TurretTraverse), "°/s"));
        rows.Add(new SpecRow(L("Dreht auf der Stelle"), s.RotatesInPlace ? L("Ja") : L("Nein"), ""));
        return rows;
    }

    /// <summary>Je Untergrund drei Werte hart/mittel/weich.</summary>
    private static void addTerrain(List<SpecRow> rows, string title, IReadOnlyList<double> values, string unit,
        bool lowerIsBetter = false)
    {
        // The three names are paired with the first three values in order; further values are
        // ignored.
        string[] names = [L("hart"), L("mittel"), L("weich")];
        // With fewer than three values not even the heading row is added.
        if (values.Count < names.Length) return;
        rows.Add(new SpecRow(title, "", ""));
        for (var i = 0; i < names.Length; i++)
            rows.Add(new SpecRow(names[i], n(values[i]), unit, Indent: true) { LowerIsBetter = lowerIsBetter });
    }

    /// <summary>
    /// The turret armour row appears only if some value is positive, and the repair time row only
    /// if a time is present; the other rows are always there.
    /// </summary>
    private static List<SpecRow> survival(VehicleSpecs s) =>
    [
        new SpecRow(L("Lebenspunkte"), n(s.Health, "N0"), "hp"),
        new SpecRow(L("Wanne vorn/Seite/Heck"), armor(s.HullArmor), "mm"),
        .. (s.TurretArmor.Any(v => v > 0)
            ? new[] { new SpecRow(L("Turm vorn/Seite/Heck"), armor(s.TurretArmor), "mm") }
            : []),
        new SpecRow(L("Kettenpanzerung"), n(s.TrackArmor), "mm"),
        new SpecRow(L("Kette"), n(s.TrackHealth), "hp"),
        new SpecRow(L("repariert"), n(s.TrackRepaired), "hp", Indent: true),
        .. (s.TrackRepairTime is { } tr
            ? new[] { new SpecRow(L("Reparaturzeit"), n(tr), "s", Indent: true) { LowerIsBetter = true } }
            : []),
        new SpecRow(L("Munitionslager"), n(s.AmmoRackHealth), "hp"),
        new SpecRow(L("repariert"), n(s.AmmoRackRepaired), "hp", Indent: true),
        new SpecRow(L("Kraftstofftank"), n(s.FuelTankHealth), "hp"),
        new SpecRow(L("repariert"), n(s.FuelTankRepaired), "hp", Indent: true),
        new SpecRow(L("Motor"), n(s.EngineHealth), "hp"),
        new SpecRow(L("repariert"), n(s.EngineRepaired), "hp", Indent: true),
        new SpecRow(L("Brandgefahr"), percent(s.EngineFireChance), "%", Indent: true) { LowerIsBetter = true },
        new SpecRow(L("Turmdrehkranz"), n(s.TurretRingHealth), "hp"),
        new SpecRow(L("repariert"), n(s.TurretRingRepaired), "hp", Indent: true),
        new SpecRow(L("Beobachtungsgerät"), n(s.ViewportHealth), "hp"),
        new SpecRow(L("repariert"), n(s.ViewportRepaired), "hp", Indent: true),
    ];

    /// <summary>Die Zeilen gegen einen Stand gestellt, Wert vor dem Gegenwert — und woher sie stammen, wenn der Stand aus mehr als einer Quelle aufgebaut ist.</summary>
    public static IReadOnlyList<SpecGroup> WithDeltas(IReadOnlyList<SpecGroup> now, IReadOnlyList<SpecGroup> before, IReadOnlyList<(string Name, IReadOnlyList<SpecGroup> Groups)> sources)
    {
        // Reihen und Gruppen kommen aus derselben Bildung; weicht die Form doch einmal ab darf keine
        // Veränderung an der falschen Stelle stehen — dann bleiben die Zeilen unverändert
        var result = new List<SpecGroup>();
        // Groups beyond the end of before are taken over without deltas.
        for (var g = 0; g < now.Count; g++)
        {
            var group = now[g];
            // A group whose labels differ from the earlier group is copied unchanged, so no delta
            // lands on the wrong row.
            if (g >= before.Count || !sameShape(group, before[g])) { result.Add(group); continue; }
            var rows = new List<SpecRow>();
            for (var r = 0; r < group.Rows.Count; r++)
            {
                var row = group.Rows[r];
                // When delta gives null for the two display texts, the row is kept as it is.
                if (delta(row.Value, before[g].Rows[r].Value) is not { } d) { rows.Add(row); continue; }
                // A source is named when its own group at this index has the same labels and its
                // row differs from the earlier value; the shape check comes first so the row index
                // stays in range.
                var from = sources.Where(s => g < s.Groups.Count && sameShape(group, s.Groups[g]) && delta(s.Groups[g].Rows[r].Value, before[g].Rows[r].Value) is not null).Select(s => s.Name).ToList();
                // For lower-is-better rows a negative V counts as good, for all others a positive
                // V. If no single source shows the change alone, the change is credited to the
                // combined selection.
                rows.Add(row with { Delta = d.Text, DeltaGood = row.LowerIsBetter ? d.V < 0 : d.V > 0,
                    Source = from.Count > 0 ? string.Join(" · ", from) : L("Zusammenspiel der Auswahl") });
            }
            result.Add(group with { Rows = rows });
        }
        return result;
    }

    /// <summary>
    /// Two groups match when they have the same labels in the same order; values and units are not
    /// compared.
    /// </summary>
    private static bool sameShape(SpecGroup a, SpecGroup b) => a.Rows.Count == b.Rows.Count
        && a.Rows.Select(r => r.Label).SequenceEqual(b.Rows.Select(r => r.Label));

    /// <summary>Unterschied zweier Anzeigetexte, oder null, wenn sie sich nicht vergleichen lassen.</summary>
    private static (double V, string Text)? delta(string now, string before) =>
        SpecDelta.Between(now, before);

    /// <summary>
    /// Values count as different only beyond a tolerance of 1e-9; a NaN on either side never
    /// differs, since the comparison with NaN is false.
    /// </summary>
    internal static bool differ(double a, double b) => Math.Abs(a - b) > 0.000000001;
}

/// <summary>Basistyp der Ansichtsmodelle.</summary>
public abstract class ViewModelBase : CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
