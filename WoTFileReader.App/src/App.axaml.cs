using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml;
using WoTFileReader.App.ViewModels;
using WoTFileReader.App.Views;

namespace WoTFileReader.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        // The colours must be registered before the XAML loads, because its styles look up
        // WotBackground and the other brushes as StaticResource, which resolves once at load.
        AppColors.AddToApplication(this);
        AvaloniaXamlLoader.Load(this);

        // Avalonias Standard-ScrollViewer legt die Leisten als Overlay ueber den Inhalt —
        // damit sie neben dem Inhalt liegen, darf der Inhalt nur Spalte/Zeile 0 belegen.
        KeepScrollBarsBesideContent();
    }

    /// <summary>Zwingt jeden ScrollViewer, den Inhalt nur in Spalte/Zeile 0 zu legen — die Leisten
    /// liegen damit neben dem Inhalt statt ueber ihm.</summary>
    public static void KeepScrollBarsBesideContent()
    {
        ScrollViewer.TemplateAppliedEvent.AddClassHandler<ScrollViewer>((_, e) =>
        {
            if (e.NameScope.Find("PART_ContentPresenter") is ScrollContentPresenter presenter)
            {
                // A span of 1 keeps the presenter in cell 0, leaving the scroll bar column and row
                // free.
                presenter.SetValue(Grid.ColumnSpanProperty, 1);
                presenter.SetValue(Grid.RowSpanProperty, 1);
            }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        ErrorReporter.InstallUiHandler();
        StartupLog.Current.Mark("Avalonia bereit");
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel
            };
            StartupLog.Current.Mark("Hauptfenster aufgebaut");
            // The view model is disposed when the application exits.
            desktop.Exit += (_, _) => viewModel.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
