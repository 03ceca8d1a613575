using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WoTFileReader.App.Controls;
using WoTFileReader.Localization;
using Xunit;

namespace WoTFileReader.Tests;

public sealed class Replay3DWindowTests
{
    /// <summary>A window drawn without the graphics card (as headless is) gives the GL view no context: the view says so,
    /// and the host's minimap is still told when the time moves.</summary>
    [AvaloniaFact]
    public async Task WithoutGpuTheViewNamesTheProblemAndStillRaisesOverlayChanges()
    {
        var view = new Replay3DView();
        new Window { Content = view }.Show();
        for (int i = 0; i < 40 && view.Problem == null; i++)
        {
            await Task.Delay(25, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Contains(Tr.L("Das Fenster wird ohne OpenGL gezeichnet"), view.Problem);

        int raised = 0;
        view.LabelsChanged += () => raised++;
        view.Time = 12;
        Assert.Equal(1, raised);
    }
}
