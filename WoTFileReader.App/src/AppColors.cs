/*
 * Keeps the active color palette as static brushes for UI built in code, and copies the same
 * palette into the Avalonia application's resources and Fluent theme. Until Use is called, every
 * brush comes from the dark palette. Use replaces Palette and rebuilds each brush property.
 * AddToApplication reads whichever Palette is current when it runs, so Use has to come first;
 * Program.Main calls Use before Avalonia starts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using WoTFileReader.Theming;

namespace WoTFileReader.App;

public static class AppColors
{
    /// <summary>
    /// The brush initializers below repeat the dark defaults, so the brushes are valid before Use
    /// runs.
    /// </summary>
    public static ThemePalette Palette { get; private set; } = ThemePalette.Dark;

    public static IBrush Text { get; private set; } = brush(ThemePalette.Dark.Text);
    public static IBrush Muted { get; private set; } = brush(ThemePalette.Dark.Muted);
    public static IBrush Accent { get; private set; } = brush(ThemePalette.Dark.Accent);
    public static IBrush Win { get; private set; } = brush(ThemePalette.Dark.Win);
    public static IBrush Loss { get; private set; } = brush(ThemePalette.Dark.Loss);
    public static IBrush WinOnImage { get; private set; } = brush(ThemePalette.Dark.WinOnImage);
    public static IBrush LossOnImage { get; private set; } = brush(ThemePalette.Dark.LossOnImage);
    public static IBrush MarkerOwn { get; private set; } = brush(ThemePalette.Dark.MarkerOwn);
    public static IBrush MarkerAlly { get; private set; } = brush(ThemePalette.Dark.MarkerAlly);
    public static IBrush MarkerEnemy { get; private set; } = brush(ThemePalette.Dark.MarkerEnemy);
    /// <summary>
    /// Hover overlay at 5% opacity: white here, and Use switches it to black for light palettes.
    /// </summary>
    public static IBrush RowHover { get; private set; } = new ImmutableSolidColorBrush(Colors.White, 0.05);

    public static void Use(AppTheme theme)
    {
        var p = ThemePalette.For(theme);
        Palette = p;
        Text = brush(p.Text);
        Muted = brush(p.Muted);
        Accent = brush(p.Accent);
        Win = brush(p.Win);
        Loss = brush(p.Loss);
        WinOnImage = brush(p.WinOnImage);
        LossOnImage = brush(p.LossOnImage);
        MarkerOwn = brush(p.MarkerOwn);
        MarkerAlly = brush(p.MarkerAlly);
        MarkerEnemy = brush(p.MarkerEnemy);
        // A white overlay would barely show on a light background, so light palettes get black at
        // the same 0.05 opacity.
        RowHover = new ImmutableSolidColorBrush(p.IsLight ? Colors.Black : Colors.White, 0.05);
    }

    public static void AddToApplication(Application application)
    {
        // Reads the palette that is current now; a later Use call does not update resources
        // already added here.
        var p = Palette;
        var resources = application.Resources;
        void add(string key, string color) => resources[key] = new SolidColorBrush(Color.Parse(color));
        // Applies the given alpha to ControlAccent. For example, 0x3D is 61 of 255, about 24%
        // opacity, and 0x66 is 40%.
        void selection(string key, byte alpha) => resources[key] = new SolidColorBrush(withAlpha(p.ControlAccent, alpha));

        add("WotBackground", p.Background);
        add("WotPanel", p.Panel);
        add("WotPanelHeader", p.PanelHeader);
        add("WotBorder", p.Border);
        add("WotRowAlt", p.RowAlt);
        add("WotText", p.Text);
        add("WotMuted", p.Muted);
        add("WotGold", p.Accent);
        add("WotGoldOnImage", p.AccentOnImage);
        add("WotTitle", p.Title);
        add("WotWin", p.Win);
        add("WotLoss", p.Loss);
        add("WotPremium", p.Premium);
        add("WotTabText", p.TabText);
        add("WotTabHover", p.TabHover);
        add("WotTabHoverText", p.TabHoverText);
        add("WotOnGold", p.OnAccent);
        add("WotCardEdge", p.CardEdge);
        add("AccentButtonForeground", p.OnAccent);
        add("AccentButtonForegroundPointerOver", p.OnAccent);
        add("AccentButtonForegroundPressed", p.OnAccent);
        // Opacity rises from Low to High. The selected-row brushes reuse values from the same
        // range, and selected-plus-hover is stronger than selected alone.
        selection("SystemControlHighlightListAccentLowBrush", 0x3D);
        selection("SystemControlHighlightListAccentMediumBrush", 0x52);
        selection("SystemControlHighlightListAccentHighBrush", 0x66);
        selection("WotRowSelected", 0x2E);
        selection("WotRowSelectedHover", 0x3D);

        // Vertical gradient for cards, running from CardTop at the top edge to CardBottom at the
        // bottom edge.
        resources["WotCardBackground"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse(p.CardTop), 0),
                new GradientStop(Color.Parse(p.CardBottom), 1),
            },
        };

        var variant = p.IsLight ? ThemeVariant.Light : ThemeVariant.Dark;
        var fluent = new FluentTheme();
        // Only the palette for the active variant is overridden, and it takes its background from
        // p.Background.
        fluent.Palettes[variant] = new ColorPaletteResources
        {
            Accent = Color.Parse(p.ControlAccent),
            AltHigh = Color.Parse(p.Background),
            RegionColor = Color.Parse(p.Background),
        };
        application.Styles.Add(fluent);
        // Fixes the variant to match the palette, whatever the operating system theme is.
        application.RequestedThemeVariant = variant;
    }

    private static Color withAlpha(string color, byte alpha)
    {
        var parsed = Color.Parse(color);
        // Any alpha in the palette string is replaced by the given alpha, and RGB is kept.
        return new Color(alpha, parsed.R, parsed.G, parsed.B);
    }

    private static IBrush brush(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}
