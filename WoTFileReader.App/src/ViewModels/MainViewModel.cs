using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;
using WoTFileReader.Statistics;

namespace WoTFileReader.App.ViewModels;

public sealed record Choice<T>(T Value, string Label)
{
    /// <summary>
    /// Controls without a template display the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A chart entry: own definition or preset.</summary>
public sealed record ChartEntry(ChartDefinition Definition, bool IsPreset)
{
    public string Name => Definition.Name;
    public string Kind => IsPreset ? Tr.L("Vorlage") : Tr.L("Eigenes");
}

/// <summary>A filter chip with its edit and remove commands.</summary>
public sealed record FilterChip(string Text, IRelayCommand Edit, IRelayCommand Remove);

/// <summary>A selectable value in the filter dialog.</summary>
public sealed partial class FilterValue(string value, string label) : ObservableObject
{
    public string Value { get; } = value;
    public string Label { get; } = label;
    [ObservableProperty] private bool isChecked;
}

/// <summary>Editor dialogue for a filter chip: shows one of the modes
/// list/range/single/dates; the apply command hands the editor back.</summary>
public sealed partial class FilterEditor : ObservableObject
{
    private const int MaxVisible = 200;

    public FilterEditor(string title, bool isCompare, FilterEditorMode mode,
        Action<FilterEditor> apply, Action cancel,
        IReadOnlyList<FilterValue> options = null, IReadOnlyList<Choice<int?>> choices = null,
        int? from = null, int? to = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        Title = title;
        IsCompare = isCompare;
        Mode = mode;
        Options = options ?? Array.Empty<FilterValue>();
        Choices = choices ?? Array.Empty<Choice<int?>>();
        // Picks the choice whose value equals the given bound; a null bound matches a null-valued
        // choice. An unknown bound falls back to the first choice, and no choices give null.
        From = Choices.FirstOrDefault(c => c.Value == from) ?? Choices.FirstOrDefault();
        To = Choices.FirstOrDefault(c => c.Value == to) ?? Choices.FirstOrDefault();
        FromDate = fromDate;
        ToDate = toDate;
        // The editor hands itself back, so the caller reads Options, From, To and the dates from
        // it.
        ApplyCommand = new RelayCommand(() => apply(this));
        CancelCommand = new RelayCommand(cancel);
        ClearCommand = new RelayCommand(() =>
        {
            // Clear resets the selections but leaves the search text as it is.
            foreach (FilterValue option in Options) option.IsChecked = false;
            From = Choices.FirstOrDefault();
            To = Choices.FirstOrDefault();
            FromDate = null;
            ToDate = null;
        });
        // OnSearchChanged fires only on a change, so the initial empty search needs this explicit
        // fill.
        filterOptions();
    }

    public string Title { get; }
    public bool IsCompare { get; }
    public FilterEditorMode Mode { get; }
    public IReadOnlyList<FilterValue> Options { get; }
    public IReadOnlyList<Choice<int?>> Choices { get; }
    public bool IsList => Mode == FilterEditorMode.List;
    public bool IsRange => Mode == FilterEditorMode.Range;
    public bool IsSingle => Mode == FilterEditorMode.Single;
    public bool IsDates => Mode == FilterEditorMode.Dates;
    /// <summary>
    /// The search box is offered only above 12 options.
    /// </summary>
    public bool HasSearch => Options.Count > 12;
    public IRelayCommand ApplyCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand ClearCommand { get; }

    [ObservableProperty] private Choice<int?> from;
    [ObservableProperty] private Choice<int?> to;
    [ObservableProperty] private DateTime? fromDate;
    [ObservableProperty] private DateTime? toDate;

    [ObservableProperty]
    private string search = "";

    /// <summary>What is shown: checked values (so never filtered away) plus the
    /// values matching the search, capped – keeps the list fast with many values.</summary>
    [ObservableProperty]
    private IReadOnlyList<FilterValue> visibleOptions = Array.Empty<FilterValue>();

    /// <summary>
    /// An empty search shows every option. The cap of MaxVisible (200) applies after matching, so
    /// checked options count toward it.
    /// </summary>
    private void filterOptions()
        => VisibleOptions = Options
            .Where(o => o.IsChecked || Search.Length == 0 ||
                        o.Label.Contains(Search, StringComparison.CurrentCultureIgnoreCase))
            .Take(MaxVisible).ToList();

    partial void OnSearchChanged(string value) => filterOptions();
}

/// <summary>One entry in the vehicle filter; switching it reports the change.</summary>
public sealed partial class VehicleFilter(object value, string label, string tip,
    Action changed) : ObservableObject
{
    public object Value { get; } = value;
    /// <summary>The value as a string; null when the value is not a string.</summary>
    public string Key => Value as string;
    public string Label { get; } = label;
    /// <summary>
    /// A null tip falls back to the label.
    /// </summary>
    public string Tip { get; } = tip ?? label;
    [ObservableProperty] private bool isOn;

    /// <summary>
    /// This runs on every change, whether set from the view or from code.
    /// </summary>
    partial void OnIsOnChanged(bool value) => changed();
}

/// <summary>A vehicle in the armor browser: its image is requested only when
/// the tile is first shown.</summary>
public sealed class VehicleTile(ArmorVehicleRow row, VehicleKind kind,
    Action<VehicleTile> wantImage) : ObservableObject
{
    private readonly Action<VehicleTile> wantImage = wantImage;
    private bool requested;

    public ArmorVehicleRow Row { get; } = row;
    public VehicleKind Kind { get; } = kind;
    public string Name => Row.Name;
    public string Tier => VehicleLabels.RomanTier(Row.Info.Tier);
    public string VehicleClass => Row.Info.VehicleClass;
    public string PlayedText => Row.PlayedText;
    /// <summary>Premium or special vehicle.</summary>
    public bool IsPremium => Kind is VehicleKind.Premium or VehicleKind.Special;
    /// <summary>
    /// Vehicles with no own replays get no count line.
    /// </summary>
    public string Tip => Row.Name + "\n" + Row.Details +
        (Row.Info.Played > 0 ? "\n" + Tr.L("{0:N0} eigene Replays", Row.Info.Played) : "");

    private Bitmap image;

    /// <summary>The first read requests the image.</summary>
    public Bitmap Image
    {
        get
        {
            if (!requested)
            {
                requested = true;
                // requested is set before the callback, so a read of Image from inside wantImage
                // does not request again.
                wantImage(this);
            }
            // This is null until the requester sets Image. A synchronous set inside wantImage is
            // already returned here.
            return image;
        }
        set => SetProperty(ref image, value);
    }

    /// <summary>Drops the image so that it is requested again on the next read.</summary>
    public void ReleaseImage()
    {
        // Reset before clearing, so a view still bound to Image re-reads it on the change
        // notification and requests it again at once.
        requested = false;
        Image = null;
    }
}

/// <summary>A row of tiles in the vehicle grid.</summary>
public sealed record VehicleTileRow(IReadOnlyList<VehicleTile> Tiles);
