/*
 * Checks the armour viewport against a game installation written into a fresh temporary folder:
 * the frame data it would hand to OpenGL, how that frame follows the turret yaw and the
 * penetration settings, the hover tooltip, and the fallback when the collision package is gone.
 * The constructor writes the folder and Dispose deletes it. Each test goes through open(), which
 * shows the view model and viewport in a headless window and waits for loading to end before any
 * frame is read.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.Storage;
using Xunit;

namespace WoTFileReader.Tests;

/// <summary>The armour view's host over the stand-in installation: the frames it hands the GL surface and its picking
/// (OpenGL itself does not render headless).</summary>
public sealed class ArmorViewTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test writes and deletes its own folder.
    /// </summary>
    readonly string game = Directory.CreateTempSubdirectory("armour").FullName;

    public ArmorViewTests() => GameStandIn.InstallationWriter.Write(game);

    public void Dispose() => Directory.Delete(game, true);

    async Task<(VehicleDetailsViewModel, ArmorViewport)> open()
    {
        var details = new VehicleDetailsViewModel();
        details.UseGameDirectory(game);
        details.Show(new ArmorVehicleRow(new ArmorVehicleInfo("germany:G99_StandIn_Heavy", "Stand-in Heavy", "germany", 7, "heavyTank", 0)));
        var viewport = new ArmorViewport { DataContext = details };
        new Window { Content = viewport, Width = 400, Height = 300 }.Show();
        // Polls up to 500 times at 10 ms, about 5 s. On timeout nothing fails here, so the later
        // assertions report it instead. RunJobs then flushes queued UI work so the viewport sees
        // the loaded model.
        for (int i = 0; i < 500 && (details.IsLoading || details.Model is null); i++)
            await Task.Delay(10);
        Dispatcher.UIThread.RunJobs();
        return (details, viewport);
    }

    [AvaloniaFact]
    public async Task FrameHoldsTheStandInPlatesAndFollowsTheTurretAndThePenetration()
    {
        var (details, viewport) = await open();
        using var _ = details;
        var frame = viewport.Frame(400, 300)!;
        // hull, turret: front, middle, rear; gun; two tracks
        Assert.Equal(9, frame.Model.Plates.Count);
        Assert.Contains(frame.Model.Plates, p => p.Part == ArmorPart.Hull && p.Name == "armor_1" && p.Thickness == 98);
        Assert.Contains(frame.Model.Plates, p => p.Part == ArmorPart.Chassis && p.Kind == PlateKind.Track);
        // The plate buffer holds 12 values per plate, so the 9 plates give 108.
        Assert.Equal(9 * 12, frame.ArmorPlates.Length);

        details.TurretYaw = 90;
        // A 90° yaw must turn the +Z axis onto +X through the turret matrix, within 1e-4.
        var turned = Vector3.TransformNormal(Vector3.UnitZ, viewport.Frame(400, 300)!.Turret);
        Assert.True(Vector3.Distance(Vector3.UnitX, turned) < 1e-4f, turned.ToString());

        details.SelectedViewMode = VehicleDetailsViewModel.ViewModes[1];
        details.SelectedShell = VehicleDetailsViewModel.Shells[2];
        details.CaliberInput = 20;
        var centre = new Point(200, 150);
        // The centre of the 400×300 window is (200, 150). The expected effective thickness is
        // computed with the same Penetration.Hit call, using the picked plate's thickness and
        // angle, a 20 mm calibre and ShellKind.HEAT. So 0.8 of it must forecast NotEnoughPen and
        // 1.2 of it must forecast Sure.
        var layer = viewport.Pick(centre)!.Value.Layer;
        double effective = Penetration.Hit(layer.Plate.Thickness, layer.Angle, 20, ShellKind.HEAT).Effective;
        details.PenetrationInput = (decimal)(effective * 0.8);
        Assert.Equal(ShotForecast.NotEnoughPen, viewport.Pick(centre)!.Value.Forecast);
        details.PenetrationInput = (decimal)(effective * 1.2);
        Assert.Equal(ShotForecast.Sure, viewport.Pick(centre)!.Value.Forecast);
        // Selecting ViewModes[1] is what switches the frame's mode to Penetration.
        Assert.Equal(ArmorGlMode.Penetration, viewport.Frame(400, 300)!.Mode);
    }

    [AvaloniaFact]
    public async Task HoverShowsThePlateUnderThePointer()
    {
        var (details, viewport) = await open();
        using var _ = details;
        // A frame is built first, as a render pass would, before the pointer moves to the centre.
        viewport.Frame(400, 300);
        ((Window)TopLevel.GetTopLevel(viewport)!).MouseMove(new Point(200, 150));
        Assert.StartsWith("armor_2: 77 mm", ToolTip.GetTip(viewport) as string);
    }

    [AvaloniaFact]
    public async Task WithoutTheArmourFileTheStatusStandsInsteadOfAFrame()
    {
        // Deleting the collision package before opening makes Frame return null, and the status
        // shows the message instead.
        File.Delete(Path.Combine(game, "res", "packages", "vehicles_collision.pkg"));
        var (details, viewport) = await open();
        using var _ = details;
        Assert.Null(viewport.Frame(400, 300));
        Assert.Equal("Für dieses Fahrzeug gibt es kein Panzerungsmodell im Spiel.", details.Status);
    }
}
