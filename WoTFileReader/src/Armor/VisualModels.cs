using System.Numerics;

namespace WoTFileReader.Armor;

/// <summary>One visual sub-mesh of a tank part.</summary>
public sealed record VisualMesh(ArmorPart Part, Vector3[] Triangles, Vector2[] Uvs, int Texture);

/// <summary>One armor plate of a tank part.</summary>
public sealed record ArmorPlate(ArmorPart Part, string Name, double Thickness, PlateKind Kind,
    Vector3[] Triangles);
