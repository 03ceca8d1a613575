/*
 * Lists fixed learning websites with a name, translated description and icon, and opens a site
 * when its button is clicked. The static rows feed the Sites list once the markup loads; the click
 * handler takes the address from the clicked button's Tag and hands it to ErrorReporter.OpenLink.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Localization;

namespace WoTFileReader.App.Views;

/// <summary>
/// Hilfe-Unterpunkt: kurze Beschreibung jeder Lernseite. Ein Klick öffnet die
/// Seite im Standardbrowser.
/// </summary>
public partial class LearningSitesView : UserControl
{
    /// <summary>
    /// Path data strings, parsed into geometries below to serve as the row icons.
    /// </summary>
    private const string ChartIcon = "M22,21H2V3H4V19H6V10H10V19H12V6H16V19H18V14H22V21Z";
    private const string PlayIcon = "M10,16.5V7.5L16,12M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z";
    private const string ShieldIcon = "M12,1L3,5V11C3,16.55 6.84,21.74 12,23C17.16,21.74 21,16.55 21,11V5L12,1Z";
    private const string PencilIcon = "M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z";

    /// <summary>
    /// Built once for the type and shared by all instances, so the descriptions are translated once
    /// at initialization; array order is display order.
    /// </summary>
    private static readonly LearningSiteRow[] rows =
    [
        new("tomato.gg",
            Tr.L("Statistiken zu Spielern und Panzern: Wie gut ist ein Panzer im Schnitt, was braucht man für Abzeichen und Markierungen?"),
            "https://tomato.gg/",
            StreamGeometry.Parse(ChartIcon)!),
        new("wot-record.com",
            Tr.L("Replays anderer Spieler ansehen und herunterladen: Wie spielen gute Spieler einen Panzer auf einer Karte?"),
            "https://wot-record.com/",
            StreamGeometry.Parse(PlayIcon)!),
        new("tanks.gg",
            Tr.L("Fahrzeugwerte, Module und Panzerung nachschlagen und vergleichen, mit Ausrüstung und Besatzung."),
            "https://tanks.gg/",
            StreamGeometry.Parse(ShieldIcon)!),
        new("stratsketch.com",
            Tr.L("Taktiken auf den Karten zeichnen und teilen: Aufstellungen und Wege für Zug, Clan oder Training planen."),
            "https://stratsketch.com/",
            StreamGeometry.Parse(PencilIcon)!),
    ];

    public LearningSitesView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates the Sites control.
        Sites.ItemsSource = rows;
    }

    private void Open_Click(object? sender, RoutedEventArgs e)
    {
        // Any sender that is not a Button with a string Tag is ignored.
        if (sender is Button { Tag: string url })
            ErrorReporter.OpenLink(url);
    }
}
