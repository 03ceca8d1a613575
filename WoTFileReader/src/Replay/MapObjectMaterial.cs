namespace WoTFileReader.Replay;

/// <summary>
/// Das Material einer Objektfläche: Effekt, Diffusbild, ob ein Alphatest mit welchem
/// Referenzwert gilt, und eine Mischung, falls es eine gibt.
/// </summary>
public sealed record MapObjectMaterial(string? Effect, string Diffuse, bool AlphaTest,
	float AlphaReference, MapMaterialMix? Mix = null);
