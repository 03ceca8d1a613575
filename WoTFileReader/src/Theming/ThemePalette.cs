using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WoTFileReader.Theming;

/// <summary>
/// The full set of colours used by one appearance mode. Views read these values instead of
/// hard-coding colours, so switching theme is just "swap this object". The names are kept stable
/// (Background, Panel, Border, Win, Loss, ...) so the views need no change.
///
/// This type is an init-only record with one built-in preset per <see cref="AppTheme"/>.
/// </summary>
public sealed record ThemePalette
{
    /// <summary>
    /// Every property is required, so a new colour added here must be set in all four presets or
    /// the object initialisers stop compiling. Among the presets only Light sets IsLight to true.
    /// </summary>
    public required bool IsLight { get; init; }
    public required string Background { get; init; }
    public required string Panel { get; init; }
    public required string PanelHeader { get; init; }
    public required string Border { get; init; }
    public required string RowAlt { get; init; }
    public required string Text { get; init; }
    public required string Muted { get; init; }
    public required string Accent { get; init; }
    public required string Title { get; init; }
    public required string Win { get; init; }
    public required string Loss { get; init; }
    public required string Premium { get; init; }
    public required string TabText { get; init; }
    public required string TabHover { get; init; }
    public required string TabHoverText { get; init; }
    /// <summary>
    /// Text colour drawn on Accent fills. It is near-black on the dark presets and white on Light,
    /// so it must be changed together with Accent.
    /// </summary>
    public required string OnAccent { get; init; }
    public required string CardTop { get; init; }
    public required string CardBottom { get; init; }
    public required string CardEdge { get; init; }
    /// <summary>
    /// On Light this equals Accent. On Dark it is a brighter yellow than Accent, for small text on
    /// the dark surface.
    /// </summary>
    public required string ControlAccent { get; init; }
    /// <summary>
    /// The three OnImage colours sit over images rather than the theme surface. Light therefore
    /// keeps Dark's yellow, green and red here while its Win and Loss get darker.
    /// </summary>
    public required string AccentOnImage { get; init; }
    public required string WinOnImage { get; init; }
    public required string LossOnImage { get; init; }
    /// <summary>
    /// The presets use 0.5 on the dark themes and 0.7 on Light.
    /// </summary>
    public required double DestroyedOpacity { get; init; }

    /// <summary>
    /// Colour conventions for the non-app targets that read a palette rather than setting the
    /// app's resource keys: the chart plots (who's-the-best vs comparison splits) and the
    /// replay-map markers. One palette owns them so they recolour with the theme — on a light UI
    /// darker chart/marker hues are needed to stay visible on white.
    /// </summary>
    public required IReadOnlyList<string> Compare { get; init; }
    /// <summary>
    /// Every preset has two Compare entries and eight Split entries. Record equality compares these
    /// lists by reference, so two palettes holding equal but separate arrays are not equal.
    /// </summary>
    public required IReadOnlyList<string> Split { get; init; }
    /// <summary>
    /// RampLow is the dim end and RampHigh the hot end. On dark themes the ramp goes from dark to
    /// bright blue; on Light it goes from near-white to dark blue.
    /// </summary>
    public required string RampLow { get; init; }
    public required string RampHigh { get; init; }
    /// <summary>
    /// Used for negative values under normalisation. Each preset sets it to its own Loss-like red,
    /// apart from the accent hue.
    /// </summary>
    public required string RampNegative { get; init; }
    public required string RampNeutral { get; init; }
    /// <summary>
    /// On Astolfo and Miku the three marker colours are Dark's gold, green and red rather than the
    /// theme's own Win and Loss. Only Light uses its own darker Win and Loss.
    /// </summary>
    public required string MarkerOwn { get; init; }
    public required string MarkerAlly { get; init; }
    public required string MarkerEnemy { get; init; }

    /// <summary>The per-mode preset by enum value.</summary>
    public static ThemePalette For(AppTheme theme) => theme switch
    {
        AppTheme.Light => Light,
        AppTheme.Astolfo => Astolfo,
        AppTheme.Miku => Miku,
        _ => Dark,
    };

    /// <summary>
    /// One array shared by Dark, Astolfo and Miku. Any preset that needs different split hues must
    /// get its own array, because changing this one recolours all three.
    /// </summary>
    private static readonly IReadOnlyList<string> DarkSplit = new[]
    {
        "#3987e5", "#d95926", "#199e70", "#c98500", "#d55181", "#008300", "#9085e9", "#e66767",
    };

    /// <summary>
    /// For returns this preset for any AppTheme value other than Light, Astolfo and Miku, so it is
    /// the fallback.
    /// </summary>
    public static readonly ThemePalette Dark = new()
    {
        IsLight = false,
        Background = "#161513",   // odd dark brown — discord dark is too cold and blue
        Panel = "#1f1e1b",
        PanelHeader = "#2a2824",
        Border = "#3a3731",
        RowAlt = "#24221f",
        Text = "#d9d4c7",
        Muted = "#8f8a7e",
        Accent = "#f2b33d",
        Title = "#f5a623",
        Win = "#7fcf4f",
        Loss = "#e0533f",
        Premium = "#ffc44d",
        TabText = "#b8b2a4",
        TabHover = "#2e2c28",
        TabHoverText = "#ffffff",
        OnAccent = "#1a1814",     // text on the yellow accent / buttons
        CardTop = "#2e2c28",
        CardBottom = "#1c1b18",
        CardEdge = "#000000",
        ControlAccent = "#e9a830",  // brighter yellow for small foreground text/labels on dark
        DestroyedOpacity = 0.5,     // destroyed tank cards/tiles are translucent
        AccentOnImage = "#f2b33d",  // brand accent as an IMAGE-overlay colour (dark dropdown); mockup trophy/level-badge
        WinOnImage = "#7fcf4f",     // victory wash / strong-winning numbers on images
        LossOnImage = "#e0533f",    // defeat wash / losing numbers on images
        Compare = new[] { "#c98500", "#3987e5" },   // comparison charts: yellow + blue, visible on dark
        Split = DarkSplit,                          // lake/team splits: vivid hues on the dark surface
        RampLow = "#2b3039",                        // heat ramp: dim end stays darker than the surface
        RampHigh = "#5ea6ff",
        RampNegative = "#e8604c",                   // negative heat under normalisation
        RampNeutral = "#3c3b37",
        MarkerOwn = "#f2c94c",                      // brand yellow for your own minimap icons
        MarkerAlly = "#7fcf4f",
        MarkerEnemy = "#e0533f",
    };

    /// <summary>
    /// The only preset with IsLight true. Chart, ramp and marker hues are darker versions of Dark's
    /// so that they stay visible on the white Panel.
    /// </summary>
    public static readonly ThemePalette Light = new()
    {
        IsLight = true,
        Background = "#f3f1ec",
        Panel = "#ffffff",
        PanelHeader = "#e9e6de",
        Border = "#cbc6ba",
        RowAlt = "#f7f5f1",
        Text = "#24221d",
        Muted = "#68645a",
        Accent = "#8f5f00",
        Title = "#8a4f00",
        Win = "#2f7a1f",
        Loss = "#c0341f",
        Premium = "#8f6400",
        TabText = "#5a564c",
        TabHover = "#e3dfd5",
        TabHoverText = "#24221d",
        OnAccent = "#ffffff",
        CardTop = "#ffffff",
        CardBottom = "#f1eee7",
        CardEdge = "#cbc6ba",
        ControlAccent = "#8f5f00",  // the dark amber accent: small labels on light are legible
        DestroyedOpacity = 0.7,     // lifted just enough that the strikethrough name stays legible on light
        AccentOnImage = "#f2b33d",  // keep the yellow overlay on image dropdowns (mockup .snap-badge on light)
        WinOnImage = "#7fcf4f",
        LossOnImage = "#e0533f",
        Compare = new[] { "#b36f00", "#2a6fc9" },   // dark-enough versions of the accent pairs for a white surface
        Split = new[]                               // same vivid set, dark enough for the light surface
        {
            "#2a6fc9", "#c24a1a", "#0e8a7a", "#b87600",
            "#c03c70", "#2e7d1e", "#6f60d8", "#d14b4b",
        },
        RampLow = "#edf2f9",
        RampHigh = "#1d5bb3",
        RampNegative = "#c0341f",
        RampNeutral = "#e6e4de",
        MarkerOwn = "#a86c00",                      // the brand amber, dark enough to mark the minimap
        MarkerAlly = "#2f7a1f",
        MarkerEnemy = "#c0341f",
    };

    /// <summary>
    /// Niche alternative theme: vivid pink accent on a deep purple/plum base. Dark-mode only.
    /// </summary>
    public static readonly ThemePalette Astolfo = new()
    {
        IsLight = false,
        Background = "#1b1219",   // deep warm plum
        Panel = "#251822",
        PanelHeader = "#33212e",
        Border = "#4f3447",
        RowAlt = "#2c1d28",
        Text = "#f8e9f1",
        Muted = "#b092a5",
        Accent = "#f58fbc",        // bright pink accent
        Title = "#c9a6f5",         // soft violet, so the page titles aren't pink
        Win = "#7fe0a8",
        Loss = "#ff6a4d",          // coral-red, clear of the pink accent
        Premium = "#e9c46a",       // warm gold
        TabText = "#d3b8c8",
        TabHover = "#3d2838",
        TabHoverText = "#ffffff",
        OnAccent = "#2b0f1e",      // very dark pink text on the pink accent buttons
        CardTop = "#38242f",
        CardBottom = "#21151e",
        CardEdge = "#000000",
        ControlAccent = "#f58fbc",
        DestroyedOpacity = 0.5,
        AccentOnImage = "#f58fbc",  // image dropdown overlay = brand pink (mockup .snap-badge)
        WinOnImage = "#7fe0a8",
        LossOnImage = "#ff6a4d",
        Compare = new[] { "#d9558f", "#6f8fea" },   // magenta + periwinkle
        Split = DarkSplit,                          // the fixed fallback set stays well off pink-on-plum
        RampLow = "#342532",                        // dim end drawn from the plum surface family
        RampHigh = "#73a0ff",                       // punchy blue for the hot end
        RampNegative = "#ff6a4d",                   // coral, clear of the pink accent
        RampNeutral = "#45343f",
        MarkerOwn = "#f2c94c",                      // gold stays the "you" beacon — pink is this theme's accent
        MarkerAlly = "#7fcf4f",
        MarkerEnemy = "#e0533f",
    };

    /// <summary>
    /// Niche alternative theme: vivid teal/green (and a warm pink complement) on a green-black
    /// base. Dark-mode only.
    /// </summary>
    public static readonly ThemePalette Miku = new()
    {
        IsLight = false,
        Background = "#0d191d",   // teal/green-black
        Panel = "#13252a",
        PanelHeader = "#1a3238",
        Border = "#2b5057",
        RowAlt = "#172c31",
        Text = "#dff5f2",
        Muted = "#88abab",
        Accent = "#39c5bb",        // teal accent
        Title = "#7fe6dd",         // lighter teal, so the page titles aren't the accent
        Win = "#9be36b",
        Loss = "#ff5c8a",          // warm magenta-red, clear of the teal accent
        Premium = "#ff9fcf",       // pink, the warm complement
        TabText = "#a9cfcd",
        TabHover = "#20414a",
        TabHoverText = "#ffffff",
        OnAccent = "#06211f",      // very dark teal text on the teal accent buttons
        CardTop = "#1e3c43",
        CardBottom = "#112227",
        CardEdge = "#000000",
        ControlAccent = "#39c5bb",
        DestroyedOpacity = 0.5,
        AccentOnImage = "#39c5bb",  // brand teal on the image-overlay dropdown (mockup .snap-badge)
        WinOnImage = "#9be36b",
        LossOnImage = "#ff5c8a",
        Compare = new[] { "#1fa89e", "#9085e9" },   // deep teal against the blue-purple complement
        Split = DarkSplit,                          // well off teal, so the headline split stays readable
        RampLow = "#1d3238",                        // dim end drawn from the teal surface family
        RampHigh = "#5ea6ff",                       // complement blue for the hot end
        RampNegative = "#ff5c8a",                   // magenta-red, clear of the teal ramp
        RampNeutral = "#2f4247",
        MarkerOwn = "#f2c94c",                      // gold beacon for you — clear of every ally/enemy hue
        MarkerAlly = "#7fcf4f",
        MarkerEnemy = "#e0533f",
    };
}
