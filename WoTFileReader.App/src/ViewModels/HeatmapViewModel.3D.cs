/*
 * Handles the 3D side of the heatmap. When the 3D view is chosen and a map, a game directory and a
 * cached map definition are all present, update3D loads terrain, minimap texture and map objects
 * in the background and publishes them as observable properties. It reads Map, gameDirectory and
 * definitionCache, which the other part of the class fills in computeAsync. refreshHeat3D turns
 * the current Overlays or Comparison into a texture for the terrain. Loads are keyed, so repeated
 * calls for the same map and settings do nothing, and each new load cancels the previous one
 * through loading3D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using WoTFileReader.App.Controls;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Replay;

namespace WoTFileReader.App.ViewModels;

/// <summary>3D-Ansicht: Gelände, Minimap-Textur und Kartenobjekte der gewählten Karte, darauf die Heatmap.</summary>
public partial class HeatmapViewModel
{
    /// <summary>Für welche Installation und Karte Gelände und Objekte geladen sind.</summary>
    private string? terrainKey;
    /// <summary>
    /// Extends terrainKey with gameplay id and graphics profile. Both keys are stored as soon as a
    /// load starts, so a second update3D with the same inputs returns at once instead of starting a
    /// duplicate load.
    /// </summary>
    private string? objectsKey;
    /// <summary>
    /// Cancellation source of the 3D load in progress. It is replaced on every new load, and
    /// load3DAsync compares it by reference to tell whether a failing load is still the current
    /// one.
    /// </summary>
    private CancellationTokenSource? loading3D;
    /// <summary>Detailstufe, mit der die Kartenobjekte geladen werden.</summary>
    public WoTFileReader.Replay.GraphicsProfile Graphics { get; set; } = GraphicsProfile.High;

    public static IReadOnlyList<Choice<bool>> ViewChoices { get; } = [
        new(false, Tr.L("2D (Draufsicht)")),
        new(true, Tr.L("3D (freie Kamera)"))];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is3D), nameof(Show3D))]
    private Choice<bool> selectedView = ViewChoices[0];

    public bool Is3D => SelectedView.Value;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Show3D))]
    private MapTerrain? terrain3D;
    [ObservableProperty]
    private MapObjectSet? objects3D;
    [ObservableProperty]
    private TextureImage? mapTexture3D;
    /// <summary>Zellenfarben der Heatmap auf dem Gelände; leer in der 2D-Ansicht.</summary>
    [ObservableProperty]
    private HeatTexture? heat3D;
    [ObservableProperty]
    private string status3D = "";
    [ObservableProperty]
    private string? gpuProblem;

    /// <summary>
    /// Becomes true as soon as terrain has arrived, while map objects may still be loading.
    /// </summary>
    public bool Show3D => Is3D && Terrain3D is not null;

    /// <summary>
    /// Falls back to 0 when no side is chosen, though Sides only offers 1 and 2.
    /// </summary>
    public int OwnTeam3D => SelectedSide.Value ?? 0;

    partial void OnSelectedSideChanged(Choice<int?> value) => OnPropertyChanged(nameof(OwnTeam3D));

    partial void OnSelectedViewChanged(Choice<bool> value)
    {
        // The heat texture is rebuilt first. When the view leaves 3D, it becomes null before
        // update3D drops the terrain.
        refreshHeat3D();
        update3D();
    }

    /// <summary>
    /// A winner-versus-loser comparison takes precedence. Otherwise each overlay's grid is coloured
    /// with its own palette and all overlays are combined. Outside 3D the texture is null.
    /// </summary>
    private void refreshHeat3D() => Heat3D = Is3D
        ? Comparison is { } comparison
            ? HeatTexture.Build(comparison, SelectedDisplay.Value)
            : HeatTexture.Build([.. Overlays.Select(o => o.Palette.On(o.Grid))], SelectedDisplay.Value)
        : null;

    /// <summary>Bricht das Laden ab und gibt Gelände, Objekte und Textur frei.</summary>
    private void drop3D()
    {
        // Clearing both keys makes the next update3D reload terrain and objects from scratch.
        loading3D?.Cancel();
        loading3D = null;
        terrainKey = objectsKey = null;
        Terrain3D = null;
        Objects3D = null;
        MapTexture3D = null;
    }

    private void update3D()
    {
        // Leaving 3D frees everything and clears the status line.
        if (!Is3D) { drop3D(); Status3D = ""; return; }
        MapView? map = Map;
        // The definition only exists after computeAsync has cached it for the current map. Until
        // then, 3D waits, and computeAsync calls update3D again once it arrives.
        if (map is null || gameDirectory is not { } game || definitionCache is not { Definition: { } definition })
        {
            drop3D();
            // With no map there is no message. Otherwise the message says whether the installation
            // or the map in it is missing.
            Status3D = Map is null ? "" : gameDirectory is null
                ? Tr.L("Für die 3D-Ansicht wird die WoT-Installation gebraucht.")
                : Tr.L("Diese Karte gibt es im installierten Spiel nicht mehr, deshalb geht hier nur die 2D-Ansicht.");
            return;
        }
        // For example, game "D" and map "m1" give "D|m1", and objectsKey becomes "D|m1|ctf|High"
        // for gameplay "ctf" and the High profile.
        string terrainKey = game + "|" + map.MapName;
        // Eine andere Spielart oder Detailstufe braucht andere Objekte, dasselbe Gelände bleibt.
        string objectsKey = $"{terrainKey}|{map.GameplayId}|{Graphics}";
        // The same map, gameplay and profile are already loaded or loading.
        if (terrainKey == this.terrainKey && objectsKey == this.objectsKey) return;
        loading3D?.Cancel();
        var cancel = loading3D = new();
        // When only the gameplay or the graphics profile changed, the existing terrain is passed
        // on and not read again. Only the objects are reloaded.
        MapTerrain? known = terrainKey == this.terrainKey ? Terrain3D : null;
        if (known is null) Terrain3D = null;
        Objects3D = null;
        (this.terrainKey, this.objectsKey) = (terrainKey, objectsKey);
        // Runs without being awaited. The load reports its progress through Status3D.
        ErrorReporter.Forget(load3DAsync(game, map, definition, known, Graphics, cancel), Tr.L("3D-Karte laden"));
    }

    private async Task load3DAsync(string game, MapView map, MapDefinition definition, MapTerrain? known, GraphicsProfile graphics, CancellationTokenSource cancel)
    {
        try
        {
            Status3D = Tr.L("Lade Gelände…");
            (MapTerrain? terrain, TextureImage? texture) = await Task.Run(() =>
            {
                using MapLoader loader = new(game);
                // A known terrain is reused. The minimap texture is always loaded, for the current
                // gameplay id, and the MapLoader is disposed when the lambda ends.
                return (known ?? MapTerrainReader.Read(game, map.MapName), loader.LoadMinimap(definition, map.GameplayId));
            }, cancel.Token);
            // The token only stops Task.Run from starting, so a load that finished after
            // cancellation must still discard its result here.
            if (cancel.IsCancellationRequested) return;
            // No terrain means the map is gone from the installation. The keys are cleared so that
            // a later update3D tries again.
            if (terrain is null)
            {
                terrainKey = objectsKey = null;
                Status3D = Tr.L("Diese Karte gibt es im installierten Spiel nicht mehr, deshalb geht hier nur die 2D-Ansicht.");
                return;
            }
            // Texture and terrain are published before objects load, so the view can show bare
            // terrain early.
            MapTexture3D = texture;
            Terrain3D = terrain;
            Status3D = Tr.L("Lade Gebäude und Bäume…");
            MapObjectSet? objects = await Task.Run(() =>
            {
                // A recoverable failure while loading objects is logged and yields null objects,
                // so the terrain stays visible. Cancellation is not caught here and ends the whole
                // load.
                try { return MapObjectLoader.Load(game, map.MapName, map.GameplayId, graphics, cancel.Token); }
                catch (Exception e) when (e is not OperationCanceledException && ErrorLog.IsRecoverable(e))
                {
                    ErrorLog.Write("Kartenobjekte laden: " + map.MapName, e);
                    return null;
                }
            }, cancel.Token);
            // Another load may have started while objects were loading; this load then leaves the
            // properties untouched.
            if (cancel.IsCancellationRequested) return;
            Objects3D = objects;
            Status3D = Tr.L("3D zeigt das heutige Gelände, Gebäude der Karten-Events im heilen Zustand. Gefechte aus älteren Fassungen der Karte können daneben liegen.");
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (ErrorLog.IsRecoverable(e))
        {
            ErrorLog.Write("3D-Karte laden: " + map.MapName, e);
            // Only the load that is still current clears the 3D state. An outdated load must not
            // wipe a newer one's results.
            if (ReferenceEquals(loading3D, cancel))
            {
                drop3D();
                Status3D = Tr.L("3D-Karte konnte nicht geladen werden: {0}", ErrorLog.Describe(e));
            }
        }
    }
}
