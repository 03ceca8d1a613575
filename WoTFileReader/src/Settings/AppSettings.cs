using WoTFileReader.Statistics;
using WoTFileReader.Replay;
using WoTFileReader.Theming;

namespace WoTFileReader.Settings;

/// <summary>
/// Anzeigeeinstellungen des Replay-Viewers.
/// </summary>
public sealed record ReplayOverlaySettings
{
    /// <summary>Welche Spielerlisten eingeblendet werden</summary>
    public TeamListMode TeamList { get; init; } = TeamListMode.Players;

    /// <summary>Spielername an den Panzern</summary>
    public bool MarkerPlayer { get; init; } = false;

    /// <summary>Panzername an den Panzern</summary>
    public bool MarkerTank { get; init; } = true;

    /// <summary>Lebensbalken an den Panzern</summary>
    public bool MarkerHealth { get; init; } = true;

    /// <summary>Panzernamen auf der Minikarte</summary>
    public bool MapTankNames { get; init; } = true;

    /// <summary>Spielernamen auf der Minikarte</summary>
    public bool MapPlayerNames { get; init; } = true;

    /// <summary>Länge des Bewegungsschweifs auf der Minikarte (Sekunden)</summary>
    public double MapTrailSeconds { get; init; } = 10.0;

    /// <summary>Blickrichtungspfeile auf der Minikarte</summary>
    public bool MapDirections { get; init; } = true;

    /// <summary>Quadrat-Raster auf der Minikarte</summary>
    public bool MapGrid { get; init; } = true;

    /// <summary>Chat- und Spielmeldungen</summary>
    public bool Chat { get; init; } = true;

    /// <summary>Markierungen (Pings) der Spieler</summary>
    public bool Pings { get; init; } = true;
}

/// <summary>
/// Die vom Anwender gewählten Einstellungen (Pfad zu Ordnern, Spiel und Darstellung).
/// </summary>
public class AppSettings
{
    public string? GameDirectory { get; set; }
    public List<string> ReplayFolders { get; set; } = new();
    public bool WatchFolders { get; set; } = true;

    /// <summary>Der vom Anwender zusammengestellte Diagramm-Werkzeugkasten.</summary>
    public List<ChartDefinition> Charts { get; set; } = new();

    /// <summary>Wurde der Hinweis auf den Spielordner bereits bestätigt?</summary>
    public bool GameDirectoryHintDismissed { get; set; } = false;

    /// <summary>
    /// Bevorzugte Oberflächensprache (Sprachkürzel wie <c>de</c>/<c>en</c>); leer = Sprache des
    /// Systems, beim ersten Start wird eine an den Systemkulturen orientierte Vorwahl eingetragen.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>Grafikqualität des Replay-Viewers; <c>null</c> = Grafik des Spiels.</summary>
    public GraphicsQuality? Graphics3D { get; set; }

    /// <summary>Abspielgeschwindigkeit des Replays (1 = Normalgeschwindigkeit).</summary>
    public double ReplaySpeed { get; set; } = 1.0;

    /// <summary>Kameraperspektive im Replay-Viewer.</summary>
    public CameraViewMode ReplayView { get; set; } = CameraViewMode.Player;

    /// <summary>Inhalt und Darstellung der Informationsanzeigen im Replay-Viewer.</summary>
    public ReplayOverlaySettings ReplayOverlay { get; set; } = new();

    /// <summary>Kantenlänge der Minikarte im Replay-Viewer in Pixeln.</summary>
    public double ReplayMinimapSize { get; set; } = 220;

    public AppTheme Theme { get; set; }
}
