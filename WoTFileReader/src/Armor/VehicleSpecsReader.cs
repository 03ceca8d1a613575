using System.Globalization;
using System.Text;
using WoTFileReader.GameData;

namespace WoTFileReader.Armor;

/// Reads a vehicle's specifications from the game client's files: firepower, mobility, armour,
/// module health and concealment, with crew levels and modifiers applied.

public static class VehicleSpecsReader {
   // The two crew constants of the game, named once instead of spelled out in every formula.
   private const double CommanderLevel = 100.0;
   private const double CommanderBonus = 0.1;

   /// Base share of the crew factor, also applied to the camouflage values.
   private const double CamoWithoutSkill = 0.57;
   /// Speed per unit of power-to-weight that, scaled by terrain resistance, caps the effective speed.
   private const double SpeedPerPowerToWeight = 3.8076;
   /// Share of the hull traverse kept on hard ground.
   private const double HardGroundTraverse = 0.95;
   /// Factor from the chassis repair time to the time of a full track repair.
   private const double TrackRepairFactor = 1.755;
   /// <summary>
   /// Maps a crew level to a multiplier: level 100 gives 0.57 + 0.43 = 1.0, and level 110 gives
   /// 0.57 + 0.473 = 1.043.
   /// </summary>
   public static double CrewFactor(double level) => CamoWithoutSkill + 0.43 * level / CommanderLevel;
   /// An unknown kind is treated as AP.
   public static ShellKind ParseKind(string kind) => kind switch {
      "ARMOR_PIERCING_CR" => ShellKind.APCR,
      "HOLLOW_CHARGE" => ShellKind.HEAT,
      "HIGH_EXPLOSIVE" => ShellKind.HE,
      _ => ShellKind.AP,
   };
   /// A module node with the shared entry it links to; the node's own children come first.
   internal readonly record struct Part(PackedXmlNode Local, PackedXmlNode? Shared) {
      /// <summary>
      /// The module's own child wins over the shared entry.
      /// </summary>
      public PackedXmlNode? Child(string name) => Local.Child(name) ?? Shared?.Child(name);
      /// <summary>
      /// A missing or unparseable child reads as 0.
      /// </summary>
      public double Number(string name) => VehicleArmorLoader.ParseNumber(Child(name)?.Value) ?? 0;
      public string? Text(string name) => Child(name)?.Value?.ToString();
   }
   /// <summary>
   /// Builds the full spec sheet for one vehicle with the chosen modules. Without a loadout, every
   /// selectable module falls back to its last variant.
   /// </summary>
   public static VehicleSpecs Read(PackedXmlNode vehicle, Func<string, PackedXmlNode?> components,
                                   Func<string, string?> text, VehicleLoadout? loadout = null,
                                   SpecModifiers? modifiers = null) {
      // An empty loadout selects nothing, so every choice falls back to the last variant.
      loadout ??= new VehicleLoadout();
      var m = modifiers ?? SpecModifiers.None;
      // A vehicle without a hull cannot be read; everything else may be missing and then reads as
      // 0.
      var hull = vehicle.Child("hull") ?? throw new InvalidDataException(Localization.Tr.L("Fahrzeug ohne Wanne"));
      var chassis = choose(vehicle.Child("chassis"), loadout.Chassis, "chassis", components);
      // Only the turret set named "turrets0" is read.
      var turret = choose(vehicle.Child("turrets0"), loadout.Turret, "turrets", components);
      // The gun is chosen from the chosen turret's guns, so a vehicle without a turret has no gun
      // and gets empty firepower values.
      var gun = choose(turret?.Child("guns"), loadout.Gun, "guns", components);
      var engine = choose(vehicle.Child("engines"), loadout.Engine, "engines", components);
      var radio = choose(vehicle.Child("radios"), loadout.Radio, "radios", components);
      // The fuel tank cannot be selected and is always the last variant.
      var fuel = choose(vehicle.Child("fuelTanks"), null, "fuelTanks", components);
      // The crew's levels, with the same skill boosts the client applies while training.
      var crew = vehicle.Child("crew");
      // Added levels from the modifiers and from the crew skills together.
      double crewAdded = m.CrewLevel + m.SkillCrewLevel();
      // Later roleLevel calls read m.CrewLevel, so it is overwritten with the skill-boosted level
      // here, before any crew factor is taken. A role outside the five gets a flat 100 without the
      // added levels.
      m = m.WithSkillEffects(role => role switch {
         CrewRole.Commander => roleLevel(crew, "commander", crewAdded),
         CrewRole.Gunner => roleLevel(crew, "gunner", crewAdded),
         CrewRole.Driver => roleLevel(crew, "driver", crewAdded),
         CrewRole.Radioman => roleLevel(crew, "radioman", crewAdded),
         CrewRole.Loader => roleLevel(crew, "loader", crewAdded),
         _ => CommanderLevel,
      }) with { CrewLevel = crewAdded };
      // The magazine reload modifier only counts for a clip gun without autoreload.
      double magazineFit = number(gun?.Child("clip"), "count") > 1 &&
                           gun?.Child("autoreload") == null
                         ? m.MagazineReload : 1;
      // The loader factor of every reload duration below.
      double loader = CrewFactor(roleLevel(crew, "loader", m.CrewLevel))
                    / m.Reload / magazineFit;
      double gunner = CrewFactor(roleLevel(crew, "gunner", m.CrewLevel));
      double driver = CrewFactor(roleLevel(crew, "driver", m.CrewLevel));
      double crewCommander = CrewFactor(roleLevel(crew, "commander", m.CrewLevel));
      double radioman = CrewFactor(roleLevel(crew, "radioman", m.CrewLevel));
      // Driver factor relative to a driver at the default level of 110, so a default crew gives
      // exactly 1 in the effective speed.
      double driverGain = driver / CrewFactor(CommanderLevel * (1 + CommanderBonus));

      var (clip, intraClip, reloadTimes, rof) = readReload(gun, loader);
      // The burst is read again here because readReload returns only its clip values.
      var (burstCount, intraBurst) = gun.HasValue ? readBurst(gun.Value) : (1, 0.0);
      // A missing twin gun gives 0.
      double twinGunReload = number(gun?.Child("twinGun"), "twinGunReloadTime") / loader;
      var dualGun = readDualGun(gun, loader);
      double rateTime = 0;
      // A dual gun overrides the reload read above: two shots spaced by its rate time, and the
      // rate of fire taken from its fastest barrel reload.
      if (dualGun != null) { rateTime = dualGun.RateTime; reloadTimes = [.. dualGun.ReloadTimes]; rof = dualGun.ReloadTimes.Min() > 0 ? 60 / dualGun.ReloadTimes.Min() : 0; intraClip = rateTime; clip = 2; }
      var gunDispersion = gun?.Child("shotDispersionFactors");
      var chassisDispersion = chassis?.Child("shotDispersionFactors");
      var pitchLimits = gun?.Child("pitchLimits");
      // The yaw limits need two numbers, min then max. With fewer, the turret counts as turning a
      // full −180 to 180.
      var traverseLimits = numbers(gun?.Child("turretYawLimits")?.Value);
      var wheelCorrection = vehicle.Child("hull_aiming")?.Child("pitch")?.Child("wheelsCorrectionAngles");
      double weight = number(hull, "weight") + (chassis?.Number("weight") ?? 0) + (turret?.Number("weight") ?? 0)
                    + (gun?.Number("weight") ?? 0) + (engine?.Number("weight") ?? 0)
                    + (fuel?.Number("weight") ?? 0) + (radio?.Number("weight") ?? 0) + m.Weight;
      double power = (engine?.Number("power") ?? 0) * m.EnginePower;
      double forward = number(vehicle.Child("speedLimits"), "forward") + m.ForwardSpeed;
      // Index 0 is hard ground, 1 medium and 2 soft. Dividing by a modifier above 1 lowers the
      // resistance.
      var resistance = numbers(chassis?.Child("terrainResistance")?.Value)
         .Select((r, i) => r * m.TerrainResistance / i switch { 2 => m.TerrainSoft, 1 => m.TerrainMedium, _ => 1.0 })
         .ToList();
      if (m.SoftAtLeastMedium && resistance.Count > 2 && resistance[2] < resistance[1])
         resistance[2] = resistance[1];   // traction is bounded below by the medium ground
      double traverse = (chassis?.Number("rotationSpeed") ?? 0) * driver * m.HullTraverse;
      // Power per 1000 units of weight. For example 600 power at 30000 weight gives 20. A zero
      // weight gives 0 rather than dividing by zero.
      double powerToWeight = weight > 0 ? power / (weight / 1000) : 0;
      var invisibility = vehicle.Child("invisibility");
      // Absent repair time stays null, so TrackRepairTime is null too instead of 0.
      var repairTime = chassis?.Child("repairTime") is { } repairNode ? VehicleArmorLoader.ParseNumber(repairNode.Value) : (double?)null;
      var ammoBay = hull.Child("ammoBayHealth");
      var ring = turret?.Child("turretRotatorHealth");
      var viewport = turret?.Child("surveyingDeviceHealth");
      // In the effective speed, power-to-weight 20 on resistance 1 with a default driver gives
      // 3.8076·20 ≈ 76, capped at the forward speed. A zero resistance yields the forward speed
      // but a traverse of 0. Depression is read from maxPitch as stored and elevation from
      // minPitch negated. The hull aims in yaw only when its yaw range spans under 359 degrees.
      var specs = new VehicleSpecs {
         Shells = readShells(gun, components, text).Select(s => s with { Speed = s.Speed * m.ShellVelocity }).ToList(),
         ReloadTimes = reloadTimes, ClipSize = clip, IntraClip = intraClip,
         BurstSize = burstCount, IntraBurst = intraBurst, DualGun = dualGun,
         BurstCharges = (int)number(gun?.Child("mechanics")?.Child("chargeableBurst"), "penetrationCount"),
         FuryLevels = (int)number(vehicle.Child("mechanics")?.Child("battleFury"), "maxLevel"),
         SurgeCharges = (int)number(vehicle.Child("mechanics")?.Child("autoreloaderSurge"), "maxCharges"),
         ChargeShotLevels = Math.Max(0, numbers(vehicle.Child("mechanics")?.Child("chargeShot")?.Child("damageFactorsPerLevel")?.Value).Count - 1),
         LowChargeFrom = number(gun?.Child("mechanics")?.Child("lowChargeShot"), "reloadTimeCoefficient"),
         LowChargeLast = number(gun?.Child("mechanics")?.Child("lowChargeShot"), "almostFinishedTime"),
         TemperatureGun = gun.HasValue ? readTemperatureGun(gun.Value) : null,
         RateOfFire = rof, TwinGunReload = twinGunReload,
         AimTime = (gun?.Number("aimingTime") ?? 0) / gunner * m.AimTime,
         Accuracy = (gun?.Number("shotDispersionRadius") ?? 0) / gunner * m.Accuracy,
         DispersionMoving = number(chassisDispersion, "vehicleMovement") * m.Dispersion * m.DispersionMoving,
         DispersionHullTraverse = number(chassisDispersion, "vehicleRotation") * m.Dispersion,
         DispersionTurretTraverse = number(gunDispersion, "turretRotation") * m.Dispersion * m.DispersionTurret,
         DispersionAfterShot = number(gunDispersion, "afterShot") * m.Dispersion,
         DispersionDamaged = number(gunDispersion, "whileGunDamaged"),
         Depression = curve(pitchLimits?.Child("maxPitch")?.Value, +1),
         Elevation = curve(pitchLimits?.Child("minPitch")?.Value, -1),
         HullDepression = Math.Abs(number(wheelCorrection, "pitchMin")),
         HullElevation = Math.Abs(number(wheelCorrection, "pitchMax")),
         HullPitchCenterZ = number(vehicle.Child("hull_aiming")?.Child("pitch"), "wheelCorrectionCenterZ"),
         TurretYawMin = traverseLimits.Count >= 2 ? traverseLimits[0] : -180,
         TurretYawMax = traverseLimits.Count >= 2 ? traverseLimits[1] : 180,
         HullAimsYaw = vehicle.Child("hull_aiming") is { } hullAiming && hullAiming.Child("yawDisabled") == null && traverseLimits.Count >= 2
                       && traverseLimits[1] - traverseLimits[0] < 359,
         AmmoCapacity = (int)(gun?.Number("maxAmmo") ?? 0),
         SpeedForward = forward, SpeedReverse = number(vehicle.Child("speedLimits"), "backward") + m.BackwardSpeed,
         EnginePower = power, Weight = weight / 1000,
         TerrainResistance = [.. resistance.Select(r => r / driver)],
         EffectiveSpeed = [.. resistance.Select(r => r > 0 ? Math.Min(forward, SpeedPerPowerToWeight * powerToWeight * driverGain / r) : forward)],
         EffectiveTraverse = [.. resistance.Select(r => r > 0 ? traverse * HardGroundTraverse * resistance[0] / r * m.EnginePower : 0)],
         HullTraverse = traverse, TurretTraverse = (turret?.Number("rotationSpeed") ?? 0) * gunner * m.TurretTraverse,
         RotatesInPlace = chassis?.Child("rotationIsAroundCenter")?.Value is true or "true" or "True",
         Health = Math.Round((number(hull, "maxHealth") + (turret?.Number("maxHealth") ?? 0)) * m.Health),
         HullArmor = primaryArmor(new Part(hull, null)),
         TurretArmor = turret is { } t ? primaryArmor(t) : [],
         // The chassis's own track armour, else the hull's.
         TrackArmor = number(chassis?.Child("armor"), "leftTrack") is > 0 and var real ? real : number(hull.Child("armor"), "leftTrack"),
         TrackHealth = (chassis?.Number("maxHealth") ?? 0) * m.ChassisHealth,
         TrackRepaired = (chassis?.Number("maxRegenHealth") ?? 0) * m.ChassisHealth,
         TrackRepairTime = repairTime * TrackRepairFactor / (m.RepairSpeed * m.ChassisRepairSpeed),
         AmmoRackHealth = number(ammoBay, "maxHealth") * m.AmmoBayHealth,
         AmmoRackRepaired = number(ammoBay, "maxRegenHealth") * m.AmmoBayHealth,
         FuelTankHealth = (fuel?.Number("maxHealth") ?? 0) * m.FuelTankHealth,
         FuelTankRepaired = (fuel?.Number("maxRegenHealth") ?? 0) * m.FuelTankHealth,
         EngineHealth = (engine?.Number("maxHealth") ?? 0) * m.EngineHealth,
         EngineRepaired = (engine?.Number("maxRegenHealth") ?? 0) * m.EngineHealth,
         EngineFireChance = (engine?.Number("fireStartingChance") ?? 0) * m.FireChance,
         TurretRingHealth = number(ring, "maxHealth"),
         TurretRingRepaired = number(ring, "maxRegenHealth"),
         ViewportHealth = number(viewport, "maxHealth"),
         ViewportRepaired = number(viewport, "maxRegenHealth"),
         ViewRange = (turret?.Number("circularVisionRadius") ?? 0) * crewCommander * m.ViewRange,
         RadioRange = radio?.Number("distance") * radioman ?? 0,
         CamoStill = number(invisibility, "still") * CamoWithoutSkill * m.CamoFactor + m.CamoStill,
         CamoMoving = number(invisibility, "moving") * CamoWithoutSkill * m.CamoFactor + m.CamoMoving,
         CamoAfterShot = number(invisibility, "firePenalty"),
      };
      return specs;
   }

   /// The price the game shows for a vehicle entry: the price, whether it is bought for gold,
   /// and whether it is sold in the shop at all (entries without a price node are not).
   public static (double Price, bool Gold, bool InShop) ReadPrice(PackedXmlNode? entry) {
      var priceNode = entry?.Child("price");
      if (priceNode == null) return (0, false, false);
      // Any value other than true, "true" or "True" leaves the entry in the shop.
      bool notInShop = entry?.Child("notInShop")?.Value is true or "true" or "True";
      return (firstNumber(priceNode.Value), priceNode.Child("gold") != null, !notInShop);
   }

   /// Resolves one named module under every one of its variants, so the pickers can simulate any mix.
   public static VehicleModules ReadModules(PackedXmlNode vehicle,
                                            Func<string, PackedXmlNode?> components, Func<string, string?> text) {
      ModuleOption option(PackedXmlNode node, string file) {
         var part = resolve(node, file, components);
         // Without localised text, the node name with underscores turned into spaces is used.
         string name = text(part.Text("userString")) ?? node.Name.Replace('_', ' ').Trim();
         return new ModuleOption(node.Name, name, (int)part.Number("level"));
      }
      // Only chassis, turrets and guns with a hit tester count as selectable; every engine and
      // radio child is offered.
      static IEnumerable<PackedXmlNode> selectable(PackedXmlNode? parent) => parent?.Children.Where(c => c.Child("hitTester") != null) ?? [];
      TurretOption turret(PackedXmlNode t) => new(option(t, "turrets"),
         selectable(t.Child("guns")).Select(g => option(g, "guns")).ToList());
      return new VehicleModules(
         selectable(vehicle.Child("chassis")).Select(c => option(c, "chassis")).ToList(),
         selectable(vehicle.Child("turrets0")).Select(turret).ToList(),
         (vehicle.Child("engines")?.Children ?? []).Select(e => option(e, "engines")).ToList(),
         (vehicle.Child("radios")?.Children ?? []).Select(r => option(r, "radios")).ToList());
   }

   /// The module a selection points at, or the last variant if nothing is selected yet.
   private static Part? choose(PackedXmlNode? parent, string? key, string file, Func<string, PackedXmlNode?> components) {
      // An unknown selection also falls back to the last variant, just as a missing one does.
      var node = (key != null ? parent?.Child(key) : null) ?? parent?.Children.LastOrDefault();
      return node == null ? null : resolve(node, file, components);
   }

   /// A node whose value is "shared" takes its data from the entry of the same name in the shared
   /// section of the component file.
   private static Part resolve(PackedXmlNode node, string file, Func<string, PackedXmlNode?> components)
      => new(node, node.Value?.ToString() == "shared" ? components(file)?.Child("shared")?.Child(node.Name) : null);

   /// Average level of the crew members holding the role; without one, the default level of that role.
   private static double roleLevel(PackedXmlNode? crew, string role, double added = 0) {
      // The commander sits at 100 plus the added levels, and every other member is 10% above that.
      // With 0 added that is 100 and 110; with 10 added it is 110 and 121.
      double commander = CommanderLevel + added;
      double others = commander * (1 + CommanderBonus);
      var levels = new List<double>();
      foreach (var member in crew?.Children ?? []) {
         // A member's value may list more roles, separated by spaces. A commander who also holds
         // the role still counts at the commander's level.
         var roles = member.Value?.ToString()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
         if (member.Name == role || roles.Contains(role))
            levels.Add(member.Name == "commander" ? commander : others);
      }
      // With no crew node, or nobody in the role, the default level of that role is used.
      return levels.Count > 0 ? levels.Average()
         : role == "commander" ? commander : others;
   }

   /// The weapon's reload times in seconds: one entry per shot of an autoreload gun, a single
   /// entry for a full reload.
   private static (int Clip, double IntraClip, List<double> ReloadTimes, double RoundsPerMinute) readReload(Part? gun, double loader) {
      // No gun: a clip of 1, no reload entries and a rate of 0.
      if (gun is not { } g) return (1, 0, [], 0);
      double full = g.Number("reloadTime") / loader;
      var clipNode = g.Child("clip");
      // A missing or zero clip count still means one shot.
      int count = Math.Max(1, (int)number(clipNode, "count"));
      double loaderRate = number(clipNode, "rate");
      // The rate is in shots per minute, so a rate of 30 gives 2 s between clip shots. A
      // single-shot gun or a zero rate gives 0.
      double intraClip = count > 1 && loaderRate > 0 ? 60 / loaderRate : 0;
      // An autoreload gun lists a reload time per shot; that list supersedes the single reload
      // time, and the rate of fire goes by the fastest one.
      var steps = numbers(g.Child("autoreload")?.Child("reloadTime")?.Value).Select(r => r / loader).ToList();
      if (steps.Count > 0)
         return (count, intraClip, steps, steps.Min() > 0 ? 60 / steps.Min() : 0);
      var (burst, intraBurst) = readBurst(g);
      // Worked case: clip 4, burst 2, reload 10 s, 2 s between bursts, 0.5 s inside a burst. That
      // gives 2 bursts and a cycle of 10 + 2 + 2·0.5 = 13 s, so 60·4/13 ≈ 18.5 rounds per minute.
      int rounds = Math.Max(count, burst);
      int bursts = (int)Math.Ceiling(rounds / (double)burst);
      double cycle = full + (bursts - 1) * intraClip + (rounds - bursts) * intraBurst;
      return (count, intraClip, [full], cycle > 0 ? 60 * rounds / cycle : 0);
   }

   /// The gun's heat mechanic: heat per shot, cooling, and the dispersion of each thermal state.
   private static TemperatureGunSpec? readTemperatureGun(Part gun) {
      var tg = gun.Child("mechanics")?.Child("temperatureGun");
      if (tg == null) return null;
      var states = new List<ThermalStateSpec>();
      foreach (var state in tg.Child("thermalStates")?.Children.Where(c => c.Name == "state")
                              ?? Enumerable.Empty<PackedXmlNode>()) {
         double dispersion = 1;
         foreach (var mod in state.Child("modifiers")?.Children ?? []) {
            if (mod.Name != "mul") continue;
            // Only the shot dispersion multiplier changes a state's dispersion; other modifiers
            // are ignored.
            if (mod.Child("name")?.Value?.ToString()?.Trim() == "dynAttrs/multShotDispersionFactor") {
               double factor = number(mod, "value");
               dispersion *= factor > 0 ? factor : 1;   // a missing factor means no change
            }
         }
         states.Add(new ThermalStateSpec(number(state, "maxTemperature"), dispersion));
      }
      states.Sort((a, b) => a.MaxTemperature.CompareTo(b.MaxTemperature));   // hottest last
      return new TemperatureGunSpec(number(tg, "heatingPerShot"), number(tg, "coolingDelay"),
                                    number(tg, "coolingPerSec"), states);
   }

   /// Burst weapons fire their shots at the in-burst rate; a gun with a chargeable burst counts as
   /// a single shot here.
   private static (int Size, double IntraBurst) readBurst(Part gun) {
      var burst = gun.Child("burst");
      int count = (int)number(burst, "count");
      double rate = number(burst, "rate");
      // A gun with a chargeable burst counts as firing single shots.
      return count > 1 && rate > 0 && gun.Child("mechanics")?.Child("chargeableBurst") == null
         ? (count, 60.0 / rate) : (1, 0);
   }

   /// Dual gun: the reload times of its barrels (the gun's own reload time if none are listed), the
   /// time between the two shots, the reload lock and the charge time.
   private static DualGunSpec? readDualGun(Part? gun, double loader) {
      if (gun is not { } g) return null;
      var dual = g.Child("dualGun");
      if (dual == null) return null;
      var times = numbers(dual.Child("reloadTimes")?.Value).Select(r => r / loader).ToList();
      // No per-barrel times listed: both barrels use the gun's reload time.
      if (times.Count == 0) times = [g.Number("reloadTime") / loader];
      double rateTime = number(dual, "rateTime"), lockTime = number(dual, "reloadLockTime"), chargeTime = number(dual, "chargeTime");
      return new DualGunSpec(times, rateTime, lockTime, chargeTime);
   }

   /// Adds the vehicle's special mechanics: their info rows, the extra-shot reload penalty and the
   /// sustained fire of an overheating gun.
   public static VehicleSpecs ApplyMechanics(VehicleSpecs specs, PackedXmlNode? mechanics, Func<string, string?>? text = null) {
      // The mechanics rows are replaced, not merged. Without a text lookup, every label falls back
      // to its key.
      specs = specs with { Mechanics = ReadMechanicInfo(mechanics, text ?? (_ => null)) };
      var extraShotParams = mechanics?.Child("extraShotClip")?.Child("params");
      if (extraShotParams != null) {
         // Only the first parameter with this name is used. Without one, the penalty is 0.
         double penalty = extraShotParams.Children.Where(p => p.Name == "param" && p.ChildText("name")?.Trim() == "extraShotClipReloadTime")
                                 .Select(p => percentOrNumber(p.Value)).FirstOrDefault();
         specs = specs with { ExtraShotPenalty = penalty };
      }
      var overheat = mechanics?.Child("overheatGun")?.Child("params");
      // This relies on IntraClip from Read, so it must run on specs Read produced. A gun without
      // clip spacing keeps its normal reload.
      if (overheat == null || specs.IntraClip <= 0) return specs;
      // When a name repeats, the first value wins.
      var p = overheat.Children.Where(c => c.Name == "param" && c.ChildText("name") != null)
                      .GroupBy(c => c.ChildText("name").Trim())
                      .ToDictionary(g => g.Key, g => percentOrNumber(g.First().Value));
      double heatingPerShot = p.GetValueOrDefault("heatingPerShot");
      // A stub node carrying no heat cannot change the rate.
      if (heatingPerShot <= 0) return specs;  // a stub node carrying no heat cannot change the rate
      var over = new OverheatSpec(specs.IntraClip, heatingPerShot, p.GetValueOrDefault("coolingTime"),
                                  p.GetValueOrDefault("coolingDelay"), p.GetValueOrDefault("overheatDuration"));
      // Overheat replaces the clip model with one shot per interval at the sustained rate.
      return specs with {
         Overheat = over, ClipSize = 1, IntraClip = 0,
         ReloadTimes = [over.ShotInterval], RateOfFire = over.SustainedRate,
      };
   }

   /// Mechanics shown in rows of their own, left out of the generic mechanics list.
   private static readonly HashSet<string> MechanicsWithOwnRows = [ "overheatGun" ];

   /// Each mechanic with its parameters as the game labels them ("%(value)" patterns unfolded).
   public static IReadOnlyList<VehicleMechanicInfo> ReadMechanicInfo(PackedXmlNode? mechanics, Func<string, string?> text) {
      var result = new List<VehicleMechanicInfo>();
      foreach (var mech in mechanics?.Children ?? []) {
         // Mechanics shown in their own rows are left out here.
         if (MechanicsWithOwnRows.Contains(mech.Name)) continue;
         var values = new List<MechanicValue>();
         foreach (var param in mech.Child("params")?.Children.Where(p => p.Name == "param") ?? Enumerable.Empty<PackedXmlNode>()) {
            string key = param.ChildText("name")?.Trim();
            string raw = param.Value?.ToString()?.Trim();
            // Parameters without a name or a value are skipped.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(raw)) continue;
            string number = localizeNumber(raw);
            string template = param.ChildText("template")?.Trim();
            // The template applies only when its reference has localised text.
            if (!string.IsNullOrEmpty(template) && text(reference(template)) is { } format)
               number = applyTemplate(format, number);
            // The menu title comes first, then the extended title, then the built-in label, and
            // last the raw key.
            string label = text("#menu:tank_params/" + key) ?? text("#menu:tank_params/extendedTitle/" + key)
                        ?? fallbackLabel(key) ?? key;
            values.Add(new MechanicValue(key, label, number, raw));
         }
         // The ability's own name and short description, from the special or the common abilities.
         string name = text("#vehicle_hub:abilities/special/name/" + mech.Name) ?? text("#vehicle_hub:abilities/common/name/" + mech.Name) ?? mech.Name;
         // A blank description becomes null.
         string blurb = text("#vehicle_hub:abilities/special/shortDescription/" + mech.Name) ?? text("#vehicle_hub:abilities/common/shortDescription/" + mech.Name);
         result.Add(new VehicleMechanicInfo(mech.Name, name, string.IsNullOrWhiteSpace(blurb) ? null : blurb, values));
      }
      return result;
   }

   /// Label for a parameter the game files give no localisation for.
   private static string? fallbackLabel(string name) => name switch {
      "vehicleGunShotDispersionChassisMovement" => Localization.Tr.L("Streuung beim Fahren"),
      "vehicleGunShotDispersionChassisRotation" => Localization.Tr.L("Streuung beim Drehen der Wanne"),
      "vehicleGunShotDispersionTurretRotation" => Localization.Tr.L("Streuung beim Drehen des Turms"),
      _ => null,
   };

   /// Puts the value in place of the "%(value)s" placeholder of a pattern.
   private static string applyTemplate(string pattern, string value) {
      int open = pattern.IndexOf("%(value)", StringComparison.Ordinal);
      int close = open < 0 ? -1 : pattern.IndexOf('s', open + "%(value)".Length);
      // The cut runs up to and including the first 's' after the placeholder, so "%(value)s sec"
      // with "1,5" becomes "1,5 sec". Without a placeholder only the value is returned.
      return close < 0 ? value
         : pattern[..open] + value + pattern[(close + 1)..];
   }

   /// Turns a dotted template reference into a localisation key: the part before the first dot is
   /// the file, the rest the path within it.
   private static string reference(string template) {
      int sep = template.IndexOf('.');
      // For example "menu.a.b" becomes "#menu:a/b". A reference with no dot, or one starting with
      // a dot, is returned unchanged.
      return sep < 1 ? template : "#" + template[..sep] + ":" + template[(sep + 1)..].Replace('.', '/');
   }

   /// The decimal mark of the player's language, so a figure reads the way the game writes it. The
   /// mark counts only between digits, and a minus sign before a digit is written as a real minus
   /// rather than the hyphen the files store.
   private static string localizeNumber(string raw) {
      string separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
      var text = new StringBuilder(raw.Length);
      for (int i = 0; i < raw.Length; i++) {
         char c = raw[i];
         // A dot counts as a decimal mark only between two digits, so "−0,5" comes from "-0.5"
         // under a comma culture, while other dots stay.
         if (c == '.' && i > 0 && i + 1 < raw.Length && char.IsDigit(raw[i - 1]) && char.IsDigit(raw[i + 1]))
            text.Append(separator);
         else if (c == '-' && i + 1 < raw.Length && char.IsDigit(raw[i + 1]))
            text.Append('−');
         else text.Append(c);
      }
      return text.ToString();
   }

   /// One parameter as the game stores it: a plain number, or a percentage ending in '%' that is
   /// read as a fraction. Anything else counts as 0.
   private static double percentOrNumber(object? value) {
      string text = value?.ToString()?.Trim() ?? "";
      bool percent = text.EndsWith('%');
      string digits = percent ? text[..^1] : text;
      // A percentage comes back as a fraction, so "15%" gives 0.15; text that does not parse gives
      // 0.
      return !double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
         ? 0 : percent ? n / 100.0 : n;
   }

   /// The gun's shells: name, kind, damage, caliber and price from the shell library, penetration,
   /// speed and range from the gun's own entry.
   private static List<ShellSpec> readShells(Part? gun, Func<string, PackedXmlNode?> components, Func<string, string?> text) {
      var result = new List<ShellSpec>();
      var shots = gun?.Child("shots");
      if (shots == null) return result;
      var library = components("shells");
      foreach (var entry in shots.Children) {
         // A shell missing from the library still gets a row: AP kind, its entry name, and zero
         // damage, caliber and price.
         var shell = library?.Child(entry.Name);
         var piercing = numbers(entry.Child("piercingPower")?.Value);
         var damage = shell?.Child("damage");
         string icon = shell?.ChildText("icon") ?? "";
         result.Add(new ShellSpec(
            entry.Name, text(shell?.ChildText("userString")) ?? entry.Name.Replace('_', ' ').Trim(),
            ParseKind(shell?.ChildText("kind")), icon.Contains("premium", StringComparison.OrdinalIgnoreCase),
            firstNumber(damage?.Child("armor")?.Value) is { } armor && armor > 0
               ? armor : firstNumber(damage?.Value),
            firstNumber(damage?.Child("devices")?.Value),
            piercing.Count > 0 ? piercing[0] : 0, piercing.Count > 1 ? piercing[1] : piercing.Count > 0 ? piercing[0] : 0,
            number(shell, "caliber"),
            number(entry, "speed"), number(entry, "maxDistance"), number(shell, "price")));
      }
      return result;
   }

   /// <summary>
   /// The armour values named in the primaryArmor list, in that order; a name without an armour
   /// entry gives 0.
   /// </summary>
   private static List<double> primaryArmor(Part module) =>
      (module.Text("primaryArmor") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
          .Select(name => number(module.Child("armor"), name)).ToList();

   /// Pitch limits as pairs of (position, angle), or a single angle for all positions.
   private static PitchCurve curve(object? value, double sign) {
      var values = numbers(value);
      var steps = new List<(double, double)>();
      // Values are read as (position, angle) pairs and a trailing odd value is dropped. A lone
      // value applies from position 0.
      for (int i = 0; i + 1 < values.Count; i += 2) steps.Add((values[i], values[i + 1] * sign));
      if (steps.Count == 0 && values.Count == 1) steps.Add((0, values[0] * sign));
      return new PitchCurve(steps);
   }

   private static double number(PackedXmlNode? parent, string name) =>
      VehicleArmorLoader.ParseNumber(parent?.Child(name)?.Value) ?? 0;

   /// <summary>
   /// An empty value gives 0.
   /// </summary>
   private static double firstNumber(object? value) => numbers(value) is [var first, ..] ? first : 0;

   /// The numbers of a value: a float array, a single number, or space-separated text in which a
   /// part that is not a number counts as 0.
   private static List<double> numbers(object? value) => value switch {
      float[] values => values.Select(x => (double)x).ToList(),
      float v => [ v ], long v => [ v ], int v => [ v ],
      string text => text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
          .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0).ToList(),
      _ => [],
   };
}
