/*
 * Code-behind for a statistics view. Each chart pane in the pane list gets a panel built in code.
 * Clicking a chart group asks the view model to list the matching battles, and double-tapping a
 * listed battle opens it. While battles are shown, two rows of the chart grid are resized. Two
 * handlers render the clicked chart to a bitmap and either copy it to the clipboard or save it as
 * a PNG file; recoverable errors are reported instead of thrown.
 */
namespace WoTFileReader.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Controls;
using WoTFileReader.Localization;

public partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        InitializeComponent();
        // Both lambda arguments are ignored, so every pane gets a new panel from BuildChartPanel,
        // which inherits the pane as its DataContext from the list item.
        PaneList.ItemTemplate = new FuncDataTemplate<ChartPane>((_, _) => BuildChartPanel());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is StatisticsViewModel viewModel)
            viewModel.PropertyChanged += (_, args) =>
            {
                // Only changes to IsShowingBattles are handled here.
                if (args.PropertyName != nameof(StatisticsViewModel.IsShowingBattles))
                    return;
                // With battles shown, rows 2 and 3 split their star space 3:2. Otherwise row 2
                // takes 1* and row 3 shrinks to its content.
                ChartArea.RowDefinitions[2].Height = new GridLength(viewModel.IsShowingBattles ? 3 : 1, GridUnitType.Star);
                ChartArea.RowDefinitions[3].Height = viewModel.IsShowingBattles ? new GridLength(2, GridUnitType.Star) : GridLength.Auto;
            };
    }

    private void Chart_GroupClicked(object? sender, ChartClickedEventArgs e)
    {
        // The clicked chart's DataContext identifies the pane, and the label, part and index from
        // the event are passed on unchanged.
        if (sender is StatChart { DataContext: ChartPane pane } && DataContext is StatisticsViewModel viewModel)
            viewModel.ShowBattles(pane, e.Label, e.Part, e.Index);
    }

    // Doppelklick auf ein Gefecht zeigt es
    private void BattleList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // This reads the list's current selection, not the tapped element, so nothing opens unless
        // a StatBattleRow is selected.
        if (DataContext is StatisticsViewModel viewModel
            && BattleList.SelectedItem is StatBattleRow row)
            viewModel.OpenBattleRowCommand.Execute(row);
    }

    // Diagramm als Bild in die Zwischenablage
    private async void CopyChartImage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The control that raised the click is what gets rendered, and a null render copies
            // nothing.
            if (sender is Visual element &&
                ChartImage.Render(element) is { } bitmap &&
                TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetBitmapAsync(bitmap);
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorReporter.Report("Diagramm in die Zwischenablage", ex);
        }
    }

    // Diagramm als PNG-Datei
    private async void SaveChartImage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Visual element)
                return;
            if (TopLevel.GetTopLevel(this) is not { } topLevel)
                return;

            // The bitmap is disposed when the method exits, after it has been written.
            using var image = ChartImage.Render(element);
            if (image is null)
                return;

            // Characters that are invalid in file names become underscores and surrounding
            // whitespace is trimmed, so "Schaden/Gefecht" becomes "Schaden_Gefecht".
            string name = string.Concat(
                (((element as Control)?.DataContext as ChartPane) is { } pane ? pane.Name : "diagramm")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            // An empty result falls back to "diagramm", followed by a local timestamp.
            string suggested = $"{(name.Length == 0 ? "diagramm" : name)}_{DateTime.Now:yyyyMMdd_HHmmss}.png";

            IStorageFile? file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = suggested,
                DefaultExtension = "png",
                FileTypeChoices = [new FilePickerFileType(Tr.L("PNG-Bild")) { Patterns = ["*.png"] }],
            });
            // A null file means the picker was cancelled.
            if (file == null)
                return;

            await using Stream stream = await file.OpenWriteAsync();
            image.Save(stream, new PngBitmapEncoderOptions());
        }
        catch (Exception ex) when (ErrorLog.IsRecoverable(ex))
        {
            ErrorReporter.Report("Diagramm als Bild speichern", ex);
        }
    }
}
