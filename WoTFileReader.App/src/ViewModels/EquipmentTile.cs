using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>
/// Ein Gerät der Fahrzeugausstattung mit seinen Varianten; belegt ist es mit einer Variante, sonst ist <see cref="Item"/> <see langword="null"/>.
/// </summary>
public sealed partial class EquipmentTile : ObservableObject
{
    /// <summary>
    /// Receives this tile and a variant index, or -1 to take it out; this class never sets Selected
    /// itself.
    /// </summary>
    private readonly Action<EquipmentTile, int> choose;

    /// <summary>Die angebotenen Varianten.</summary>
    public IReadOnlyList<EquipmentItem> Variants { get; }

    public Bitmap? Icon { get; }

    /// <summary>
    /// Name and Installed read Variants[0], so the variant list must not be empty.
    /// </summary>
    public string Name => Variants[0].Name;

    /// <summary>Die gewählte Variante; <see langword="null"/> heißt, keine ist gewählt.</summary>
    public EquipmentItem? Item => Selected >= 0 && Selected < Variants.Count ? Variants[Selected] : null;

    /// <summary>Ob eine Variante gewählt ist.</summary>
    public bool IsOn => Item is not null;

    /// <summary>Der Installations-Code der ersten Variante.</summary>
    public string Installed => Variants[0].Installed;

    public string Badge => Item is { } item ? EquipmentTexts.Badge(item) : "";

    /// <summary>Der Index der gewählten Variante; -1 heißt keine.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Item), nameof(IsOn), nameof(Badge), nameof(Tip), nameof(Choices))] private int selected = -1;

    /// <summary>Das Ausstattungs-Menü: alle Varianten und, wenn eine gewählt ist, das Herausnehmen.</summary>
    public IReadOnlyList<EquipmentChoice> Choices
    {
        get
        {
            // Each variant gets its own command that captures its index; the detail shows only the
            // first effect.
            var choices = Variants.Select((v, i) => new EquipmentChoice(v.Name,
                EquipmentTexts.Variant(v) + (v.Effects.Count > 0 ? " · " + EquipmentTexts.Effect(v.Effects[0], false) : ""),
                i == Selected, new RelayCommand(() => choose(this, i)))).ToList();
            if (IsOn) choices.Add(new EquipmentChoice(Tr.L("Herausnehmen"), null, false, new RelayCommand(() => choose(this, -1))));
            return choices;
        }
    }

    /// <summary>
    /// Changing Boosted refreshes only Tip.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Tip))] private bool boosted;

    public string Tip
    {
        get
        {
            // With no variant chosen, the tip describes the first one, and boosted values appear
            // only when a variant is chosen and Boosted is set.
            var variant = Item ?? Variants[0];
            var lines = new List<string> { variant.Name, EquipmentTexts.Variant(variant) };
            lines.AddRange(variant.Effects.Select(e => EquipmentTexts.Effect(e, Boosted && IsOn)));
            if (variant.Effects.Count == 0)
                lines.Add(Tr.L("Ändert keine der Fahrzeugwerte hier"));
            if (variant.Weight > 0)
                lines.Add(Tr.L("Gewicht +{0:N0} kg", variant.Weight));
            // The category line appears only for one to three categories.
            if (variant.Categories.Count > 0 && variant.Categories.Count < 4)
                lines.Add(Tr.L("Stärker im Platz für {0}",
                    string.Join(", ", variant.Categories.Select(EquipmentTexts.Category))));
            if (IsOn && Boosted)
                lines.Add(Tr.L("Steckt im Platz ihrer Art"));
            return string.Join("\n", lines);
        }
    }

    public EquipmentTile(IReadOnlyList<EquipmentItem> variants, Bitmap? icon, Action<EquipmentTile, int> choose)
    {
        Variants = variants;
        Icon = icon;
        this.choose = choose;
    }
}
