using System.Numerics;

namespace WoTFileReader.Replay;

/// <summary>
/// One renderable draw: a primitive file, the vertex and index sections within it, and the
/// group and material it draws. A model is the list of LoDs, the list of draws at each one.
/// </summary>
public sealed record MapObjectRender(string File, string VerticesSection, string IndicesSection, int Group, int Material);

/// <summary>A decoded model: its LoDs, each the list of draws it renders.</summary>
public sealed record MapObjectModel(IReadOnlyList<IReadOnlyList<MapObjectRender>> Lods)
{
	/// <summary>The fixture's destruction recipe; <c>null</c> is a fixture that never breaks.</summary>
	public MapModelDestruction? Destruction { get; init; }
}

/// <summary>
/// One placement of a model: its transform, the model it draws, and the mask of the
/// gameplays that show it.
/// </summary>
public readonly record struct MapObjectInstance(Matrix4x4 Transform, int Model, uint Mask, int Index = -1);

/// <summary>One tree placement: its transform and species, and the mask of the gameplays that show it.</summary>
public readonly record struct MapTreeInstance(Matrix4x4 Transform, string Species, uint Mask, int Index = -1)
{
	/// <summary>How the tree comes down; unset for a tree that never falls.</summary>
	public MapFallParameters? Fall { get; init; }
}

/// <summary>
/// A space's fixtures. <c>Models</c> is indexed by <c>Instances[i].Model</c>.
/// </summary>
public sealed record MapObjectLayout(
	IReadOnlyList<MapObjectModel> Models,
	IReadOnlyList<MapObjectMaterial> Materials,
	IReadOnlyList<MapObjectInstance> Instances,
	IReadOnlyList<MapTreeInstance> Trees)
{
	/// <summary>The destructible groups of the space.</summary>
	public MapDestructibleLayout? Destructibles { get; init; }

	/// <summary>The prefab roots of the space.</summary>
	public IReadOnlyList<MapPrefabRoot> Prefabs { get; init; } = [];
}
