/*
 * Immutable records mapping integer keys to shells and consumable names, plus extra names.
 */
namespace WoTFileReader.Armor;

public readonly record struct OwnShellName(ShellKind Kind,double Caliber);
public sealed record OwnVehicleNames(IReadOnlyList<string> Extras,IReadOnlyDictionary<int,OwnShellName> Shells,IReadOnlyDictionary<int,string> Consumables);
