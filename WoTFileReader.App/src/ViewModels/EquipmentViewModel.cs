/*
 * Builds the equipment picker shown under the vehicle box. SetOptions groups a vehicle's items
 * into one tile per archetype, fills the popular and legendary suggestion texts and refits without
 * notifying. Tiles report user picks through choose, passed to them as a callback, while Reset and
 * the two apply commands clear or preset selections. Each path ends in refit, which has
 * EquipmentReader.Fit place the chosen items into slots, marks boosted tiles, rebuilds the slot
 * rows and count text, and raises Changed. Changed also fires when Situational toggles.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Armor;
using WoTFileReader.Localization;

namespace WoTFileReader.App.ViewModels;

/// <summary>Die Bildchen unter der Fahrzeug-Box: Auswahl der verbauten Ausrüstung.</summary>
public sealed partial class EquipmentViewModel : ObservableObject
{
    public ObservableCollection<EquipmentTile> Tiles { get; } = new();

    [ObservableProperty] private bool hasEquipment;
    [ObservableProperty] private IReadOnlyList<EquipmentSlotView> slots = Array.Empty<EquipmentSlotView>();
    [ObservableProperty] private string countText = "";
    [ObservableProperty] private string popularText = "";
    [ObservableProperty] private bool hasPopular;
    [ObservableProperty] private string legendaryText = "";
    [ObservableProperty] private bool hasLegendary;
    [ObservableProperty] private string suggestionNote = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool situational;

    public int SlotCount => options.Slots.Count;

    /// <summary>Spec-Einfluss der gewählten Ausrüstung.</summary>
    public SpecModifiers Modifiers =>
        SpecModifiers.Of(Fitted, Situational);

    private VehicleEquipmentOptions options = VehicleEquipmentOptions.Empty;

    /// <summary>die verbauten Stücke — für den Spec-Einfluss</summary>
    public IReadOnlyList<FittedEquipment> Fitted { get; private set; } = Array.Empty<FittedEquipment>();

    public void SetOptions(VehicleEquipmentOptions value, IReadOnlyDictionary<string, Bitmap?> icons,
        string? fallbackName = null)
    {
        options = value;
        Tiles.Clear();
        // Sort key for tiles: items with two or more categories come first (0), single-category
        // items sort by 1 plus their category value, and items without a category come last (9); a
        // single-category item whose category value is 2 gets key 3.
        var order = new Func<EquipmentItem, int>(item => item.Categories.Count switch
        {
            0 => 9,
            1 => 1 + (int)item.Categories[0],
            _ => 0,
        });
        // One tile per archetype, with its variants ordered by kind and then level.
        foreach (var variants in value.Items
                     .GroupBy(i => i.Archetype)
                     .Select(g => g.OrderBy(i => i.Kind).ThenBy(i => i.Level).ToList())
                     .OrderBy(v => order(v[0])))
        {
            // The tile's icon comes from its first variant; an icon missing from the dictionary
            // gives a null bitmap.
            Tiles.Add(new EquipmentTile(variants,
                icons.GetValueOrDefault(variants[0].Icon), choose));
        }

        // Stays false when the vehicle has no items or no slots.
        HasEquipment = Tiles.Count > 0 && value.Slots.Count > 0;
        var popular = value.Popular.FirstOrDefault();
        HasPopular = popular != null;
        PopularText = popular != null
            ? Tr.L("Häufig ({0} %)", popular.Percent.ToString("0", CultureInfo.CurrentCulture))
            : "";
        var legendary = value.Legendary?.FirstOrDefault();
        HasLegendary = legendary != null;
        LegendaryText = legendary != null
            ? Tr.L("„legendary“ ({0} %)", legendary.Percent.ToString("0", CultureInfo.CurrentCulture))
            : "";
        // Shown only when the suggestions came from another vehicle and at least one exists;
        // fallbackName is preferred over the raw FallbackFrom value.
        SuggestionNote = value.FallbackFrom != null && (HasPopular || HasLegendary)
            ? Tr.L("Vorschläge von {0}: Für dieses Fahrzeug nennen die Spieldaten keine.",
                fallbackName ?? value.FallbackFrom)
            : "";
        Message = "";
        // Loading options refits without raising Changed.
        refit(notify: false);
    }

    /// <summary>
    /// A variant of -1 switches the tile off, and an index of 0 or more selects that variant.
    /// </summary>
    private void choose(EquipmentTile tile, int variant)
    {
        Message = "";
        if (variant >= 0 && !tile.IsOn)
        {
            // Clearing a rival with the same Installed value happens before the limit check, so
            // swapping within a group never trips the limit.
            foreach (var other in Tiles.Where(t => t != tile && t.IsOn && t.Installed == tile.Installed))
                other.Selected = -1;   // ein Stück je Platz
            // With SlotCount 3 and three tiles already on, a fourth pick only sets the message and
            // leaves its selection unchanged.
            if (Tiles.Count(t => t.IsOn) >= SlotCount)
            {
                Message = Tr.L("Höchstens {0} Ausrüstungen", SlotCount);
                return;
            }
        }
        tile.Selected = variant;
        refit();
    }

    [RelayCommand]
    private void Reset()
    {
        foreach (var tile in Tiles) tile.Selected = -1;
        Message = "";
        refit();
    }

    [RelayCommand]
    private void ApplyPopular() => apply(options.Popular.FirstOrDefault());

    [RelayCommand]
    private void ApplyLegendary() => apply(options.Legendary?.FirstOrDefault());

    private void apply(PopularLoadout? loadout)
    {
        if (loadout == null) return;
        foreach (var tile in Tiles) tile.Selected = -1;
        // Only the first SlotCount ids are used; unknown ids and items not held by any tile are
        // skipped.
        foreach (var id in loadout.Installed.Take(SlotCount))
        {
            var item = options.ItemFor(id);
            if (item == null) continue;
            var tile = Tiles.FirstOrDefault(t => t.Variants.Contains(item));
            // Selected is the item's index within the tile's Variants.
            if (tile != null) tile.Selected = tile.Variants.ToList().IndexOf(item);
        }
        Message = "";
        refit();
    }

    private void refit(bool notify = true)
    {
        var chosen = Tiles.Where(t => t.IsOn).ToList();
        Fitted = EquipmentReader.Fit(chosen.Select(t => t.Item).ToList(), options.Slots);
        foreach (var tile in Tiles)
        {
            // A tile is boosted when its item was fitted into a category slot.
            tile.Boosted = Fitted.Any(f => f.CategorySlot && f.Item == tile.Item);
        }

        var rows = new List<EquipmentSlotView>();
        for (var i = 0; i < SlotCount; i++)
        {
            var category = i < options.Slots.Count ? options.Slots[i] : default;
            var fitted = Fitted.FirstOrDefault(f => f.Slot == i);
            var tile = fitted == null ? null : chosen.FirstOrDefault(t => t.Item == fitted.Item);
            // A default category means the slot has no category and is titled by its 1-based
            // number.
            var title = category == default(EquipmentCategory)
                ? Tr.L("Platz {0}", i + 1)
                : EquipmentTexts.Category(category);
            // The remove command deselects the tile in this slot and does nothing for an empty
            // slot.
            rows.Add(new EquipmentSlotView(title, tile, fitted?.CategorySlot ?? false,
                new RelayCommand(() => { if (tile != null) choose(tile, -1); })));
        }
        Slots = rows;
        // With two tiles on and three slots this reads "2/3".
        CountText = $"{chosen.Count}/{SlotCount}";
        if (notify) raise();
    }

    public event Action? Changed;
    private void raise() => Changed?.Invoke();

    partial void OnSituationalChanged(bool value) => raise();
}
