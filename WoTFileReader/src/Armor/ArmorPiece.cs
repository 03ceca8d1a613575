using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>
/// One piece of the armour model: its name and its triangle data.
/// </summary>
public sealed record ArmorPiece(string Name, Vector3[] Triangles);
