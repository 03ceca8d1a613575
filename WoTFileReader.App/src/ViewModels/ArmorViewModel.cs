using System;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using System.Linq;
using System.Collections.Generic;

namespace WoTFileReader.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WoTFileReader.Storage;
using WoTFileReader.Statistics;
using WoTFileReader.Localization;
using WoTFileReader.Armor;
using static WoTFileReader.Statistics.VehicleLabels;

/// <summary>One entry of the searchable vehicle list.</summary>
public sealed record ArmorVehicleRow(ArmorVehicleInfo Info)
{
    public string Name => Info.Name;
    /// <summary>
    /// A missing vehicle class is passed on as an empty string.
    /// </summary>
    public string Details =>
        $"{RomanTier(Info.Tier)} · {ClassShort(Info.VehicleClass ?? "")} · {NationName(Info.Nation)}";
    /// <summary>
    /// Vehicles never played show nothing rather than 0×.
    /// </summary>
    public string PlayedText => Info.Played > 0 ? $"{Info.Played:N0}×" : "";
    public override string ToString() => Name;
}

/// <summary>One module choice slot (chassis / hull, turret / gun).</summary>
public partial class ModuleSlot : ObservableObject
{
    private readonly Action<ModuleSlot> changed;
    private bool setting;

    /// <param name="changed">Called when the user picks a different module.</param>
    public ModuleSlot(string title, Action<ModuleSlot> changed)
    {
        this.changed = changed;
        Title = title;
        Choices = [];
    }

    public string Title { get; }
    /// <summary>Locked to a single option for a vehicle, so shown as plain text rather than a combo.</summary>
    public bool CanChoose => Choices.Count > 1;

    public void Set(IEnumerable<ModuleOption> options)
    {
        // While code replaces Choices and Selected, the setting flag stops OnSelectedChanged from
        // calling back, so only user picks reach changed.
        setting = true;
        var previous = Selected?.Value;
        // The previous key is read before Choices is replaced, and the match below compares keys
        // rather than Choice objects.
        Choices = options.Select(o =>
            new Choice<string>(o.Key, RomanTier(o.Level) + " · " + o.Name)).ToList();
        // Keep the same module (by its game key) as before; else top tier.
        Selected = Choices.FirstOrDefault(c => c.Value == previous) ?? Choices.LastOrDefault();
        setting = false;
    }

    public void Clear()
    {
        setting = true; Selected = null; Choices = [];
        setting = false;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChoose))]
    private IReadOnlyList<Choice<string>> choices = [];

    [ObservableProperty]
    private Choice<string>? selected;

    partial void OnSelectedChanged(Choice<string>? value)
    {
        // A null selection, as from Clear or an empty option list, is never reported.
        if (!setting && value != null) changed(this);
    }
}
