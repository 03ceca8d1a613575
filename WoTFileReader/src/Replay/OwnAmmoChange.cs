namespace WoTFileReader.Replay;

/// <summary>A change to the gun's ammunition: the item, its quantity, stage and total, and whether the entry was listed.</summary>
public readonly record struct OwnAmmoChange(float Time, int Item, int Quantity, int Stage, float Total, bool Listed);
