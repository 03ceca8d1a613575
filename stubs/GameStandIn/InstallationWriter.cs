// Stand-in for the game's installation folder: scripts.pkg (item definitions of two vehicles, equipment, crew skills,
// one mission, one map with a minimap layer, records.pyc and constants.pyc), a gui package with pictures, the message
// catalogs, the map package with its minimap, terrain and ground colour, a vehicles package with box-shaped tank models,
// version.xml and a WorldOfTanks.exe that records its arguments.
using System.Numerics;
using static GameStandIn.GameFormats;

namespace GameStandIn;

public static class InstallationWriter
{
    public const string Map = "99_standin";

    /// <summary>The stand-in vehicles: germany:G99_StandIn_Heavy (TypeCompDescr 25361) and
    /// ussr:R99_StandIn_Medium (25345), both list id 99.</summary>
    public static readonly (string Nation, string Tag, string Name, int Tier, string Class)[] Vehicles =
    [
        ("germany", "G99_StandIn_Heavy", "Stand-in Heavy", 7, "heavyTank"),
        ("ussr", "R99_StandIn_Medium", "Stand-in Medium", 6, "mediumTank"),
    ];

    public static void Write(string gameFolder)
    {
        string packages = Path.Combine(gameFolder, "res", "packages"), texts = Path.Combine(gameFolder, "res", "text", "lc_messages");
        Directory.CreateDirectory(packages);
        Directory.CreateDirectory(texts);
        zip(Path.Combine(packages, "vehicles_collision.pkg"), collisionPackage());
        zip(Path.Combine(packages, "scripts.pkg"), scripts());
        zip(Path.Combine(packages, "gui-part1.pkg"), pictures());
        zip(Path.Combine(packages, Map + ".pkg"), mapPackage());
        zip(Path.Combine(packages, "vehicles_standin.pkg"), vehiclesPackage());
        foreach (var (name, entries) in catalogs())
            File.WriteAllBytes(Path.Combine(texts, name + ".mo"), Mo(entries));
        File.WriteAllText(Path.Combine(gameFolder, "version.xml"), "<version.xml><version>v.1.25.0.0 #1000</version></version.xml>\n");
        string exe = Path.Combine(gameFolder, "WorldOfTanks.exe");
        // The game's executable is written as a shell script, not a Windows program. Each run
        // appends its arguments as one line to WorldOfTanks.args beside it. It can only run where
        // /bin/sh interprets it, so on systems other than Windows the execute bits are added
        // below.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/WorldOfTanks.args\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }

    static void zip(string path, Dictionary<string, byte[]> entries)
    {
        File.Delete(path);
        Zip(path, entries);
    }

    static Dictionary<string, byte[]> scripts()
    {
        const string vehicles = "scripts/item_defs/vehicles/";
        var files = new Dictionary<string, byte[]>
        {
            // RECORD_DB_IDS = {('achievements','warrior'): 1, ('achievements','invader'): 2}
            ["scripts/common/dossiers2/custom/records.pyc"] = Pyc(new PyCode(
                Ops([105, 2], [100, 0], [100, 1], [54], [100, 2], [100, 3], [54], [90, 0], [100, 4], [83]),
                [1L, new object[] { "achievements", "warrior" }, 2L, new object[] { "achievements", "invader" }, null],
                ["RECORD_DB_IDS"], "<module>")),
            // class ARENA_BONUS_TYPE: REGULAR = 1; TRAINING = 2
            ["scripts/common/constants.pyc"] = Pyc(new PyCode(Ops([100, 1], [83]),
                [new PyCode(Ops([100, 0], [90, 0], [100, 1], [90, 1], [100, 2], [83]), [1L, 2L, null], ["REGULAR", "TRAINING"], "ARENA_BONUS_TYPE"), null],
                [], "<module>")),
            [vehicles + "common/vehicle.xml"] = PackedXml("<root><extras><repairkit/><medkit/><fireExtinguisher/></extras></root>"),
            [vehicles + "common/supply_slot_types.xml"] = PackedXml("""
                <root><slots>
                  <slot><id>1</id><type>optionalDevice</type><categories>firepower</categories></slot>
                  <slot><id>2</id><type>optionalDevice</type><categories>survivability</categories></slot>
                  <slot><id>3</id><type>optionalDevice</type><categories>mobility</categories></slot>
                </slots></root>
                """),
            // The rammer fits either variant of its include filter, the ventilation tier 7 and up, the binoculars
            // every vehicle but medium tanks.
            [vehicles + "common/optional_devices.xml"] = PackedXml("""
                <root>
                  <improvedRammer>
                    <script>StaticFactorDevice<factors><reload><attribute>miscAttrs/gunReloadTimeFactor</attribute><type>mul</type><valueByLevel>0.9 0.885</valueByLevel></reload></factors><weight>100</weight></script>
                    <tags>rammer</tags><categories>firepower</categories><archetype>improvedRammer</archetype><icon>improvedRammer</icon>
                    <userString>#artefacts:improvedRammer/name</userString>
                    <vehicleFilter><include><vehicle><minLevel>1</minLevel><maxLevel>10</maxLevel><tags>heavyTank</tags></vehicle><vehicle><tags>mediumTank</tags></vehicle></include></vehicleFilter>
                  </improvedRammer>
                  <improvedVentilation>
                    <script>StaticFactorDevice<factors><crew><attribute>miscAttrs/crewLevelIncrease</attribute><type>add</type><valueByLevel>5 5.5</valueByLevel></crew></factors><weight>100</weight></script>
                    <tags>ventilation</tags><categories>survivability firepower</categories><archetype>improvedVentilation</archetype><icon>improvedVentilation</icon>
                    <userString>#artefacts:improvedVentilation/name</userString>
                    <vehicleFilter><include><vehicle><minLevel>7</minLevel></vehicle></include></vehicleFilter>
                  </improvedVentilation>
                  <stereoscope>
                    <script>Stereoscope<circularVisionRadius>1.25 1.275</circularVisionRadius><weight>0</weight></script>
                    <tags>stereoscope</tags><categories>stealth</categories><archetype>stereoscope</archetype><icon>stereoscope</icon>
                    <userString>#artefacts:stereoscope/name</userString>
                    <vehicleFilter><exclude><vehicle><tags>mediumTank</tags></vehicle></exclude></vehicleFilter>
                  </stereoscope>
                </root>
                """),
            ["scripts/item_defs/optional_devices_assistance/optional_devices_usage.csv"] = text(
                "vehicle;device1;device2;device3;percent\ngermany:G99_StandIn_Heavy;improvedRammer;improvedVentilation;;55.0\ngermany:G99_StandIn_Heavy;improvedRammer;;;30.0\n"),
            ["scripts/item_defs/optional_devices_assistance/optional_devices_usage_legendary.csv"] = text(
                "vehicle;device1;device2;device3;percent\ngermany:G99_StandIn_Heavy;improvedRammer;stereoscope;;70.0\n"),
            // A tier 6 medium tank without usage rows takes the heavy tank's.
            ["scripts/item_defs/optional_devices_assistance/optional_devices_fallback_usage.xml"] = text(
                "<root>\n  <fallback><vehicle>germany:G99_StandIn_Heavy</vehicle><level>6</level><tags>mediumTank</tags></fallback>\n</root>\n"),
            ["scripts/item_defs/tankmen/tankmen.xml"] = PackedXml("<root><skills><brotherhood/><commander_eagleEye/><driver_virtuoso/></skills></root>"),
            // Mission regular_1_1_1 (campaign 1, operation 1, id 1): the list entry names it, its file holds the tasks.
            ["scripts/item_defs/potapov_quests/list.xml"] = PackedXml("""
                <root><regular_1_1_1><id>1</id><userString>#potapov_quests:regular_1_1_1</userString><classes>heavyTank</classes></regular_1_1_1></root>
                """),
            ["scripts/item_defs/potapov_quests/regular/tile_1/chain_1/regular_1_1_1.xml"] = PackedXml("""
                <root><quests>
                  <potapovQuest><id>regular_1_1_1_main</id><conditions><postBattle><vehicleDamage><greaterOrEqual>1500</greaterOrEqual></vehicleDamage></postBattle></conditions><bonus><tokens>pm1:1:points</tokens></bonus></potapovQuest>
                  <potapovQuest><id>regular_1_1_1_main_award_list</id><conditions/><bonus><credits>50000</credits></bonus></potapovQuest>
                  <potapovQuest><id>regular_1_1_1_add</id><conditions><postBattle><and><vehicleDamage><greaterOrEqual>2500</greaterOrEqual></vehicleDamage><vehicleKills><greaterOrEqual>2</greaterOrEqual></vehicleKills></and></postBattle></conditions><bonus/></potapovQuest>
                  <potapovQuest><id>regular_1_1_1_add_award_list</id><conditions/><bonus><credits>25000</credits></bonus></potapovQuest>
                </quests></root>
                """),
            [$"scripts/arena_defs/{Map}.xml"] = PackedXml($"""
                <root>
                  <name>#arenas:{Map}/name</name>
                  <boundingBox><bottomLeft>-200 -200</bottomLeft><upperRight>200 200</upperRight></boundingBox>
                  <minimap>spaces/{Map}/mmap.dds</minimap>
                  <gameplayTypes><ctf>
                    <teamBasePositions><team1><position1>-150 -150</position1></team1><team2><position1>150 150</position1></team2></teamBasePositions>
                    <teamSpawnPoints><team1><position1>-170 -120</position1><position2>-120 -170</position2></team1><team2><position1>170 120</position1><position2>120 170</position2></team2></teamSpawnPoints>
                  </ctf></gameplayTypes>
                  <minimapLayers>
                    <folder><name>strike</name><prefab>content/events/strike/marker.prefab</prefab></folder>
                    <layer><layerId>zone</layerId><path>spaces/{Map}/zone.dds</path><folder>strike</folder><open>2</open><close>12</close></layer>
                  </minimapLayers>
                </root>
                """),
        };
        foreach (var nation in Vehicles.Select(v => v.Nation).Distinct())
        {
            var own = Vehicles.Where(v => v.Nation == nation).ToList();
            files[vehicles + nation + "/list.xml"] = PackedXml("<root>" + string.Concat(own.Select(v => $"""
                <{v.Tag}><id>99</id><userString>#{nation}_vehicles:{v.Tag}</userString><shortUserString>#{nation}_vehicles:{v.Tag}_short</shortUserString>
                  <level>{v.Tier}</level><tags>{v.Class}</tags><price>{v.Tier * 200000}</price></{v.Tag}>
                """)) + "</root>");
            files[vehicles + nation + "/components/shells.xml"] = PackedXml("<root>" + string.Concat(own.Select(v => $"""
                <{v.Tag[..3]}_AP><id>1</id><kind>ARMOR_PIERCING</kind><caliber>{v.Tier * 12}</caliber><damage><armor>{v.Tier * 35}</armor><devices>{v.Tier * 35}</devices></damage>
                  <userString>#{nation}_vehicles:{v.Tag[..3]}_AP</userString><icon>ap</icon><price>{v.Tier * 40}</price></{v.Tag[..3]}_AP>
                """)) + "</root>");
            foreach (var v in own)
                files[vehicles + nation + "/" + v.Tag + ".xml"] = PackedXml(vehicleXml(nation, v.Tag, v.Tier));
        }
        return files;
    }

    static byte[] text(string content) => System.Text.Encoding.UTF8.GetBytes(content);

    /// <summary>One hull, chassis, turret with two guns (the short gun a level lower), engine, radio and fuel tank,
    /// each module named &lt;kind&gt;_&lt;tag&gt; with a catalog entry; a second, older radio without one, so a module
    /// can be changed.</summary>
    static string vehicleXml(string nation, string tag, int tier)
    {
        string path = $"vehicles/{nation}/{tag}";
        string model(string part) => $"<models><undamaged>{path}/normal/lod0/{part}.model</undamaged></models><hitTester><collisionModelClient>{path}/collision_client/{part}.model</collisionModelClient></hitTester>";
        string module(string kind) => $"<level>{tier}</level><userString>#{nation}_vehicles:{kind}_{tag}</userString><price>{tier * 10000}</price>";
        return $"""
            <root>
              <crew><commander/><gunner/><driver/><radioman/><loader/></crew>
              <speedLimits><forward>{50 - tier * 2}</forward><backward>14</backward></speedLimits>
              <invisibility><still>0.1</still><moving>0.05</moving><firePenalty>0.3</firePenalty></invisibility>
              <supplySlots>1 2 3</supplySlots>
              <hull>{model("Hull")}<armor><armor_1>{tier * 14}</armor_1><armor_2>{tier * 11}</armor_2><armor_3>{tier * 8}</armor_3></armor>
                <primaryArmor>armor_1 armor_2 armor_3</primaryArmor><weight>{tier * 4000}</weight><maxHealth>{tier * 170}</maxHealth>
                <turretPositions><turret>0 1.8 0.3</turret></turretPositions><ammoBayHealth><maxHealth>250</maxHealth><maxRegenHealth>125</maxRegenHealth></ammoBayHealth></hull>
              <chassis><Chassis_{tag}>{model("Chassis")}<armor><leftTrack>20</leftTrack><rightTrack>20</rightTrack></armor>
                <hullPosition>0 0.45 0</hullPosition><weight>12000</weight><maxHealth>220</maxHealth><maxRegenHealth>110</maxRegenHealth><repairTime>12.0</repairTime>
                <rotationSpeed>26</rotationSpeed><terrainResistance>1 1.2 2.1</terrainResistance>
                <shotDispersionFactors><vehicleMovement>0.2</vehicleMovement><vehicleRotation>0.2</vehicleRotation></shotDispersionFactors>{module("Chassis")}</Chassis_{tag}></chassis>
              <turrets0><Turret_{tag}>{model("Turret")}<armor><armor_1>{tier * 17}</armor_1><armor_2>{tier * 13}</armor_2><armor_3>{tier * 11}</armor_3></armor>
                <primaryArmor>armor_1 armor_2 armor_3</primaryArmor><weight>8000</weight><maxHealth>200</maxHealth><rotationSpeed>24</rotationSpeed>
                <circularVisionRadius>380</circularVisionRadius><gunPosition>0 0.3 1.6</gunPosition>
                <turretRotatorHealth><maxHealth>130</maxHealth><maxRegenHealth>65</maxRegenHealth></turretRotatorHealth>
                <surveyingDeviceHealth><maxHealth>110</maxHealth><maxRegenHealth>55</maxRegenHealth></surveyingDeviceHealth>{module("Turret")}
                <guns><ShortGun_{tag}>{model("Gun")}<armor><armor_1>30</armor_1></armor><reloadTime>{tier - 2}.5</reloadTime><aimingTime>1.9</aimingTime>
                  <shotDispersionRadius>0.44</shotDispersionRadius><maxAmmo>60</maxAmmo><pitchLimits><minPitch>-15</minPitch><maxPitch>8</maxPitch></pitchLimits>
                  <shotDispersionFactors><turretRotation>0.1</turretRotation><afterShot>4.0</afterShot><whileGunDamaged>2.0</whileGunDamaged></shotDispersionFactors>
                  <shots><{tag[..3]}_AP><piercingPower>{tier * 20} {tier * 18}</piercingPower><speed>700</speed><maxDistance>720</maxDistance></{tag[..3]}_AP></shots>
                  <level>{tier - 1}</level><userString>#{nation}_vehicles:ShortGun_{tag}</userString><price>{tier * 5000}</price></ShortGun_{tag}>
                  <Gun_{tag}>{model("Gun")}<armor><armor_1>40</armor_1></armor><reloadTime>{tier}.5</reloadTime><aimingTime>2.3</aimingTime>
                  <shotDispersionRadius>0.38</shotDispersionRadius><maxAmmo>50</maxAmmo><pitchLimits><minPitch>-15</minPitch><maxPitch>8</maxPitch></pitchLimits>
                  <shotDispersionFactors><turretRotation>0.1</turretRotation><afterShot>4.0</afterShot><whileGunDamaged>2.0</whileGunDamaged></shotDispersionFactors>
                  <shots><{tag[..3]}_AP><piercingPower>{tier * 28} {tier * 25}</piercingPower><speed>800</speed><maxDistance>720</maxDistance></{tag[..3]}_AP></shots>{module("Gun")}</Gun_{tag}></guns>
              </Turret_{tag}></turrets0>
              <engines><Engine_{tag}><power>{tier * 100}</power><weight>1200</weight><maxHealth>300</maxHealth><maxRegenHealth>150</maxRegenHealth><fireStartingChance>0.2</fireStartingChance>{module("Engine")}</Engine_{tag}></engines>
              <radios><Radio_{tag}_Old><distance>400</distance><weight>100</weight><level>{tier - 1}</level></Radio_{tag}_Old><Radio_{tag}><distance>600</distance><weight>100</weight>{module("Radio")}</Radio_{tag}></radios>
              <fuelTanks><Fuel_{tag}><weight>300</weight><maxHealth>250</maxHealth><maxRegenHealth>150</maxRegenHealth></Fuel_{tag}></fuelTanks>
            </root>
            """;
    }

    /// <summary>The collision package: per vehicle and part the armour file the vehicle file names
    /// (collision_client/&lt;Part&gt;.havok), a few boxes in the part's own frame, each named by its armour key: front,
    /// middle and rear of hull and turret, the gun barrel and the two tracks.</summary>
    static Dictionary<string, byte[]> collisionPackage()
    {
        var parts = new (string Part, (string Name, System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)[] Boxes)[]
        {
            ("Chassis", [("leftTrack", new(-1.6f, 0, -3.2f), new(-1.1f, 0.9f, 3.2f)), ("rightTrack", new(1.1f, 0, -3.2f), new(1.6f, 0.9f, 3.2f))]),
            ("Hull", [("armor_1", new(-1.4f, 0, 2.6f), new(1.4f, 1.35f, 3)), ("armor_2", new(-1.4f, 0, -2.6f), new(1.4f, 1.35f, 2.6f)),
                ("armor_3", new(-1.4f, 0, -3), new(1.4f, 1.35f, -2.6f))]),
            ("Turret", [("armor_1", new(-1.1f, 0, 0.9f), new(1.1f, 0.7f, 1.3f)), ("armor_2", new(-1.1f, 0, -0.9f), new(1.1f, 0.7f, 0.9f)),
                ("armor_3", new(-1.1f, 0, -1.3f), new(1.1f, 0.7f, -0.9f))]),
            ("Gun", [("armor_1", new(-0.08f, -0.08f, 0), new(0.08f, 0.08f, 3.5f))]),
        };
        var files = new Dictionary<string, byte[]>();
        foreach (var (nation, tag, _, _, _) in Vehicles)
            foreach (var (part, boxes) in parts)
                files[$"vehicles/{nation}/{tag}/collision_client/{part}.havok"] = Havok(boxes);
        return files;
    }

    /// <summary>The icons: two vehicles, the map, efficiency, achievements, devices and skills.</summary>
    static Dictionary<string, byte[]> pictures()
    {
        const string icons = "gui/maps/icons/";
        var files = new Dictionary<string, byte[]>();
        uint hue = 0x50A0C0FF;
        void add(string path, int width, int height)
        {
            uint fill = hue += 0x15300000;
            files[icons + path + ".png"] = Png(width, height, (x, y) => x == 0 || y == 0 || x == width - 1 || y == height - 1 ? 0x202020FF : fill);
        }
        foreach (var (nation, tag, _, _, _) in Vehicles)
        {
            add($"vehicle/x380x304/{tag.ToLowerInvariant()}", 190, 152);
            add($"vehicle/small/{nation}-{tag}", 80, 24);
        }
        add($"map/stats/{Map}", 160, 100);
        foreach (var name in new[] { "detection", "damage", "help", "module", "fire", "destruction", "armor", "stun", "ram", "capture", "defence", "immobilized" })
            add("library/efficiency/48x48/" + name, 48, 48);
        foreach (var name in new[] { "warrior", "invader", "markOfMastery1", "markOfMastery2", "markOfMastery3", "markOfMastery4" })
            add("achievement/48x48/" + name, 48, 48);
        foreach (var name in new[] { "improvedRammer", "improvedVentilation", "stereoscope" })
            add("artefact/" + name, 48, 48);
        foreach (var name in new[] { "brotherhood", "commander_eagleEye", "driver_virtuoso" })
            add("tankmen/skills/big/" + name, 48, 48);
        return files;
    }

    /// <summary>The map package: a 512×512 minimap (top row north) with a 50 m grid and the two bases; space.settings,
    /// a ground colour and 4×4 terrain chunks of 100 m whose heights follow the replays' ground.</summary>
    static Dictionary<string, byte[]> mapPackage()
    {
        var files = minimap();
        files[$"spaces/{Map}/space.settings"] = PackedXml("<root><chunkSize>100.0</chunkSize></root>");
        files[$"spaces/{Map}/global_AM.dds"] = Dds(256, 256, (x, y) => Rgb565(110 + x / 8, 130, 90 + y / 8));
        // Chunk (cx, cz) covers [cx·100, cx·100 + 100]: 37×37 samples 3.125 m apart with a 2-sample border, each an
        // int32 LE height in millimetres in an RGBA pixel.
        for (int cx = -2; cx < 2; cx++)
            for (int cz = -2; cz < 2; cz++)
            {
                var heights = Png(37, 37, (px, py) => System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(
                    (uint)(int)MathF.Round(ReplayWriter.Height(cx * 100 + (px - 2) * 3.125f, cz * 100 + (py - 2) * 3.125f) * 1000)));
                files[$"spaces/{Map}/{(ushort)cx:x4}{(ushort)cz:x4}o.cdata_processed"] =
                    Zip(new Dictionary<string, byte[]> { ["terrain2/heights"] = [.. "hmp"u8, .. new byte[33], .. heights] });
            }
        return files;
    }

    static Dictionary<string, byte[]> minimap() => new()
    {
        [$"spaces/{Map}/mmap.dds"] = Dds(512, 512, (x, y) =>
        {
            // Pixel (x, y) is world (x·400/512 − 200, 200 − y·400/512).
            float worldX = x * 400f / 512 - 200, worldZ = 200 - y * 400f / 512;
            if (Math.Abs(worldX + 150) < 20 && Math.Abs(worldZ + 150) < 20) return Rgb565(60, 160, 60);
            if (Math.Abs(worldX - 150) < 20 && Math.Abs(worldZ - 150) < 20) return Rgb565(180, 50, 50);
            return x % 64 == 0 || y % 64 == 0 ? Rgb565(90, 100, 80) : Rgb565(120, 135, 100);
        }),
    };

    /// <summary>The vehicles package: for each vehicle a box per part (the visual and its primitives at the path the
    /// vehicle file names) and one colour texture. Each box is in its part's own frame, which the vehicle file places.</summary>
    static Dictionary<string, byte[]> vehiclesPackage()
    {
        var files = new Dictionary<string, byte[]>();
        var parts = new (string Part, Vector3 Min, Vector3 Max)[]
        {
            ("Chassis", new(-1.6f, 0, -3.2f), new(1.6f, 0.9f, 3.2f)),
            ("Hull", new(-1.4f, 0, -3), new(1.4f, 1.35f, 3)),
            ("Turret", new(-1.1f, 0, -1.3f), new(1.1f, 0.7f, 1.3f)),
            ("Gun", new(-0.08f, -0.08f, 0), new(0.08f, 0.08f, 3.5f)),
        };
        ushort colour = Rgb565(90, 110, 70);
        foreach (var (nation, tag, _, _, _) in Vehicles)
        {
            string folder = $"vehicles/{nation}/{tag}/normal/lod0/";
            ushort own = colour += 0x1000;
            files[folder + "camo_AM.dds"] = Dds(64, 64, (_, _) => own);
            foreach (var (part, min, max) in parts)
            {
                files[folder + part + ".visual_processed"] = PackedXml($"""
                    <root><renderSet><geometry><vertices>{part}.vertices</vertices><primitive>{part}.indices</primitive>
                      <primitiveGroup>0<material><property>diffuseMap<Texture>{folder}camo_AM.dds</Texture></property></material></primitiveGroup>
                    </geometry></renderSet></root>
                    """);
                var (vertices, indices) = box(min, max);
                files[folder + part + ".primitives_processed"] = Primitives(part, vertices, indices);
            }
        }
        return files;
    }

    /// <summary>A box of 6 faces, 4 vertices each with the face's normal, two triangles per face.</summary>
    static (List<(Vector3, Vector3, Vector2)>, List<int>) box(Vector3 min, Vector3 max)
    {
        var vertices = new List<(Vector3, Vector3, Vector2)>();
        var indices = new List<int>();
        for (int axis = 0; axis < 3; axis++)
            foreach (int side in new[] { -1, 1 })
            {
                var normal = Vector3.Zero;
                normal[axis] = side;
                int u = (axis + 1) % 3, v = (axis + 2) % 3, first = vertices.Count;
                foreach (var (a, b) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
                {
                    var corner = Vector3.Zero;
                    corner[axis] = side < 0 ? min[axis] : max[axis];
                    corner[u] = a == 0 ? min[u] : max[u];
                    corner[v] = b == 0 ? min[v] : max[v];
                    vertices.Add((corner, normal, new(a, b)));
                }
                // Counter-clockwise seen from outside: the order flips on the negative side.
                indices.AddRange(side > 0 ? [first, first + 1, first + 2, first, first + 2, first + 3] : [first, first + 2, first + 1, first, first + 3, first + 2]);
            }
        return (vertices, indices);
    }

    static Dictionary<string, Dictionary<string, string>> catalogs()
    {
        var result = new Dictionary<string, Dictionary<string, string>>
        {
            ["achievements"] = new()
            {
                ["warrior"] = "Top Gun", ["warrior_descr"] = "Destroy at least six enemy vehicles.",
                ["invader"] = "Invader", ["invader_descr"] = "Capture the enemy base.",
                ["markOfMasteryContent/1/info"] = "Third Class: better than half of the players on this vehicle.",
                ["markOfMasteryContent/2/info"] = "Second Class: better than 80 % of the players on this vehicle.",
                ["markOfMasteryContent/3/info"] = "First Class: better than 95 % of the players on this vehicle.",
                ["markOfMasteryContent/4/info"] = "Ace Tanker: better than 99 % of the players on this vehicle.",
            },
            ["menu"] = new() { ["bonusType/1"] = "Random Battle", ["loading/battleTypes/1"] = "Standard Battle" },
            ["crew_perks"] = new()
            {
                ["brotherhood/name"] = "Brothers in Arms", ["brotherhood/shortDescription"] = "Improves all crew skills.",
                ["commander_eagleEye/name"] = "Eagle Eye", ["commander_eagleEye/shortDescription"] = "Increases the view range.",
                ["driver_virtuoso/name"] = "Virtuoso", ["driver_virtuoso/shortDescription"] = "Increases the hull traverse.",
            },
            ["artefacts"] = new()
            {
                ["improvedRammer/name"] = "Improved Rammer", ["improvedVentilation/name"] = "Improved Ventilation",
                ["stereoscope/name"] = "Binocular Telescope",
            },
            ["potapov_quests"] = new() { ["regular_1_1_1"] = "Stand-in Mission" },
            ["personal_missions_details"] = new()
            {
                ["regular_1_1_1_description_damage"] = "Deal at least %(goal)s damage.",
            },
        };
        foreach (var (nation, tag, name, _, _) in Vehicles)
        {
            var entries = result[nation + "_vehicles"] = new() { [tag] = name, [tag + "_short"] = name.Replace("Stand-in ", "SI "), [tag[..3] + "_AP"] = "AP shell" };
            foreach (var kind in new[] { "Chassis", "Turret", "Gun", "ShortGun", "Engine", "Radio" })
                entries[$"{kind}_{tag}"] = $"{name} {kind}";
        }
        return result;
    }
}
