using CommunityToolkit.Mvvm.Input;

namespace WoTFileReader.App.ViewModels;

/// <summary>Eine Zeile in einem Ausstattungs-Menü; <see cref="Command"/> führt die Wahl aus.</summary>
public sealed record EquipmentChoice(string Label, string? Detail, bool IsCurrent, IRelayCommand Command)
{
    /// <summary>Ein Haken vor der aktuell gewählten Zeile.</summary>
    public string Mark => IsCurrent ? "✓" : "";
}
