using Avalonia.Media;

namespace WoTFileReader.App.ViewModels;

/// <summary>Eine Zeile des Technikbereichs: Wert mit Einheit, eingerückt unter ihrer Überschrift; die
/// Veränderung gegen den Grundbau und woher sie stammt setzt <see cref="VehicleSpecRows.WithDeltas"/>.</summary>
public sealed record SpecRow(string Label, string Value, string Unit, bool Indent = false)
{
    public bool LowerIsBetter { get; init; }
    public string? Delta { get; init; }
    public bool DeltaGood { get; init; }
    public string? Source { get; init; }
}

/// <summary>Eine Gruppe des Technikbereichs mit Überschrift, Zeilen, Kurzbeschreibung und Symbol.</summary>
public sealed record SpecGroup(string Title, IReadOnlyList<SpecRow> Rows, string? Summary = null, Geometry? Icon = null);

/// <summary>Die Symbole der Gruppen im Technikbereich.</summary>
public static class SpecIcons
{
    public static Geometry Firepower { get; } = Geometry.Parse("M11,2H13V6H11Z M11,18H13V22H11Z M2,11H6V13H2Z M18,11H22V13H18Z M12,8A4,4 0 1,1 12,16A4,4 0 1,1 12,8Z");
    public static Geometry Mobility { get; } = Geometry.Parse("M4,6L6,4L14,12L6,20L4,18L10,12Z M12,6L14,4L22,12L14,20L12,18L18,12Z");
    public static Geometry Survival { get; } = Geometry.Parse("M12,2L20,5V11C20,16 16.5,20.5 12,22C7.5,20.5 4,16 4,11V5Z");
    public static Geometry Mechanic { get; } = Geometry.Parse("M13,2L4,14H11L10,22L20,9H13Z");
    public static Geometry Other { get; } = Geometry.Parse("M5,10A2,2 0 1,1 5,14A2,2 0 1,1 5,10Z M12,10A2,2 0 1,1 12,14A2,2 0 1,1 12,10Z M19,10A2,2 0 1,1 19,14A2,2 0 1,1 19,10Z");
}
