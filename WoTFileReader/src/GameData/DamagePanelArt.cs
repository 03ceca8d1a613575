using System.IO.Compression;

namespace WoTFileReader.GameData;

/// <summary>One vehicle kind's panel: the hull base art, the turret base art if there is one, the hull's destroyed face, and the module parts laid over them.</summary>
public sealed record PanelLayout(PanelImage Hull, PanelImage? Turret, PanelImage? HullDestroyed, IReadOnlyList<PanelPart> Parts);

/// <summary>The damage panel's art, read straight from gui/flash/damagePanel.swf in the game's packages.</summary>
public sealed class DamagePanelArt
{
    public const string Entry = "gui/flash/damagePanel.swf";

    /// <summary>The panels the SWF draws, keyed by panel kind; a kind whose art is missing is left out.</summary>
    public required IReadOnlyDictionary<PanelKind, PanelLayout> Layouts { get; init; }

    /// <summary>The crew portraits, a face and its mirrored face per role, centred on the origin.</summary>
    public required IReadOnlyDictionary<string, (PanelImage Normal, PanelImage Mirror)> Crew { get; init; }

    public static DamagePanelArt? Load(string? gameDirectory)
    {
        if (gameDirectory == null || !Directory.Exists(Path.Combine(gameDirectory, "res", "packages"))) return null;
        // The first package, in enumeration order, that holds the entry is used, and the rest are
        // not opened.
        foreach (var package in Directory.EnumerateFiles(Path.Combine(gameDirectory, "res", "packages"), "gui*.pkg"))
            using (var archive = ZipFile.OpenRead(package))
            {
                var entry = archive.GetEntry(Entry);
                if (entry != null)
                {
                    using var stream = entry.Open();
                    using var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return Parse(bytes.ToArray());
                }
            }
        return null;
    }

    private static readonly (PanelKind Kind, string Hull, string Turret)[] Kinds =
    [
        (PanelKind.Tank, "TankHullUI", "TankTurretUI"),
        (PanelKind.AtSpg, "ATSPG_HULL_UI", "ATSPG_TURRET_UI"),
        (PanelKind.Spg, "SPG_HULL_UI", "SPGTurretUI"), (PanelKind.Wheeled, "WheelHullUI", "WheelTurretUI"),
    ];

    public static DamagePanelArt? Parse(byte[] swf)
    {
        // Malformed SWF data in the caught exception kinds yields null instead of throwing.
        try
        {
            var file = SwfFile.Read(swf);
            var layouts = new Dictionary<PanelKind, PanelLayout>();
            foreach (var (kind, hullName, turretName) in Kinds)
            {
                // A kind whose hull symbol or sprite is missing is skipped.
                if (file.Symbol(hullName) is not { } hullId || file.Sprites.GetValueOrDefault(hullId) is not { } hull) continue;

                var parts = new List<PanelPart>();
                // Hull and turret modules share one list, told apart by onTurret.
                var panel = baseImage(file, hull, parts, onTurret: false, out var hullDestroyed);
                PanelImage? turret = null;
                if (file.Symbol(turretName) is { } turretId && file.Sprites.GetValueOrDefault(turretId) is { } turretSprite)
                    turret = baseImage(file, turretSprite, parts, onTurret: true, out _);
                // A panel without its own base is dropped.
                if (panel != null) layouts[kind] = new PanelLayout(panel, turret, hullDestroyed, parts);
            }

            // Each crew role's portrait and its mirrored face, centred on the origin.
            var crew = new Dictionary<string, (PanelImage Normal, PanelImage Mirror)>();
            foreach (var (role, normalName, mirrorName) in Roles)
                if (file.Symbol(normalName) is { } normalId && file.Symbol(mirrorName) is { } mirrorId &&
                    file.Bitmaps.GetValueOrDefault(normalId) is { } normal && file.Bitmaps.GetValueOrDefault(mirrorId) is { } mirror)
                    crew[role] = (normal with { X = -normal.Width / 2f, Y = -normal.Height / 2f },
                        mirror with { X = -mirror.Width / 2f, Y = -mirror.Height / 2f });

            // Without the tank panel the whole art is rejected, even when other kinds and crew
            // parsed.
            return layouts.ContainsKey(PanelKind.Tank) ? new DamagePanelArt { Layouts = layouts, Crew = crew } : null;
        }
        catch (Exception e) when (e is InvalidDataException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException or KeyNotFoundException) { return null; }
    }

    /// <summary>One panel base: its plain art, with each named module on it added to <paramref name="parts"/> and the hull's destroyed face returned apart.</summary>
    private static PanelImage? baseImage(SwfFile file, SwfSprite sprite, List<PanelPart> parts, bool onTurret, out PanelImage? hullDestroyed)
    {
        hullDestroyed = null;
        PanelImage? panel = null;
        foreach (var place in sprite.DisplayAt(0))
            if (place.Name == null)
                panel ??= file.ImageOf(place.Character, place.Matrix);
            else if (file.Sprites.GetValueOrDefault(place.Character) is { } module)
            {
                var (critical, destroyed) = stateImages(file, module, place.Matrix);
                // The hullBase module's destroyed image becomes the hull's destroyed face rather
                // than a part, and GunConstraint placements are never parts.
                if (place.Name == "hullBase") hullDestroyed = destroyed;
                else if (!place.Name.Contains("GunConstraint")) parts.Add(new PanelPart(partName(place.Name), onTurret, critical, destroyed));
            }
        return panel;
    }

    /// <summary>The game's single track names, mapped to the first track of each side.</summary>
    private static string partName(string name) => name switch { "leftTrack" => "leftTrack0", "rightTrack" => "rightTrack0", _ => name };

    private static readonly (string Role, string Normal, string Mirror)[] Roles =
    [
        ("commander", "Comander", "OrangeComander"),
        ("gunner", "Gunner", "OrangeGunner"), ("driver", "Driver", "OrangeDriver"), ("radioman", "Radist", "OrangeRadist"),
        ("loader", "Shellman", "OrangeShellman"),
    ];

    /// <summary>A module's two states, critical and destroyed: each the first image found in its labelled frame span, searched from the span's last frame back.</summary>
    private static (PanelImage? Critical, PanelImage? Destroyed) stateImages(SwfFile file, SwfSprite module, SwfMatrix at)
    {
        PanelImage? cell(string label)
        {
            // A module without the label has no image for that state.
            if (!module.Labels.TryGetValue(label, out var frame)) return null;
            // The span runs from the label's frame up to the frame before the next label, or to
            // the last frame. With critical at 3, destroyed at 7 and 10 frames, critical searches
            // frames 6 down to 3 and destroyed searches 9 down to 7.
            for (var f = module.Labels.Values.Where(v => v > frame).DefaultIfEmpty(module.Frames.Count).Min() - 1; f >= frame; f--)
                foreach (var place in module.DisplayAt(f))
                {
                    var conjoined = at.Then(place.Matrix);
                    if (file.ImageOf(place.Character, conjoined) is { } direct) return direct;
                    // A placement may be a sprite wrapping the image, so its first frame is
                    // searched with both transforms applied.
                    if (file.Sprites.GetValueOrDefault(place.Character) is { Frames.Count: > 0 } cellSprite)
                        foreach (var layer in cellSprite.DisplayAt(0))
                            if (file.ImageOf(layer.Character, conjoined.Then(layer.Matrix)) is { } nested) return nested;
                }
            return null;
        }
        return (cell("critical"), cell("destroyed"));
    }
}

/// <summary>A 2-D scale-and-offset transform; <see cref="Then"/> applies an inner placement inside this one.</summary>
internal readonly record struct SwfMatrix(float ScaleX, float ScaleY, float X, float Y)
{
    public static readonly SwfMatrix Identity = new(1, 1, 0, 0);
    /// <summary>
    /// The inner offset is scaled by the outer scale before it is added. An outer scale of 2 at X
    /// 10 with an inner X of 5 gives X 20 and scale 2 times the inner scale.
    /// </summary>
    public SwfMatrix Then(SwfMatrix inner) => new(ScaleX * inner.ScaleX, ScaleY * inner.ScaleY, X + ScaleX * inner.X, Y + ScaleY * inner.Y);
}

/// <summary>One object on stage in a SWF sprite frame.</summary>
internal sealed record SwfPlace(int Depth, int Character, SwfMatrix Matrix, string? Name);

/// <summary>One display-list change in a SWF sprite frame; <see cref="Remove"/> takes the object off, the others move, replace, or place the object at that depth.</summary>
internal sealed record SwfChange(int Depth, int? Character, SwfMatrix? Matrix, string? Name, bool Remove = false);
