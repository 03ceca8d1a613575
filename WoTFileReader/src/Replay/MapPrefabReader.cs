/*
 * Turns placement roots and prefab JSON into drawable parts and heightmap zones: ResolveWithZones
 * walks every root's "objects" tree through the local walk function, following prefab references
 * into other documents. Each node's transform is built from its components, plus any overrides
 * from the reference that reached it, and multiplied onto the parent. Entity nodes open Part
 * collectors, and Build and ZonesOf flatten those into the public results. All parsed documents
 * live in one cache that is disposed only after the results are built, so every JsonElement must
 * be read before ResolveWithZones returns.
 */
using System.Numerics;
using System.Text.Json;

namespace WoTFileReader.Replay;

/// <summary>
/// Resolves a Space.bin placement tree into the parts an artist would have placed:
/// authoring groupings, their entity-typed prefabs, and every model whose entity they carry.
/// </summary>
public static class MapPrefabReader
{
	/// <summary>
	/// Component keys are matched exactly against property names inside each node's "components"
	/// object; TransformComponent also forms the "TransformComponent/member/axis" override key
	/// prefix.
	/// </summary>
	private const string TransformComponent = "cgf::TransformComponent";
	private const string ModelComponent = "BW::DynamicModel";
	private const string EntityComponent = "cgf::network::NetworkEntity";
	private const string PatchComponent = "BW::HeightmapPatchComponent";
	/// <summary>
	/// Limits how many prefab references may be followed in a chain; children of a node stay at the
	/// same depth, so only references count.
	/// </summary>
	private const int MaxDepth = 16;
	/// <summary>
	/// Passed to the JSON parser as its nesting limit, separate from MaxDepth.
	/// </summary>
	private const int JsonDepth = 1024;

	/// <summary>
	/// Discards the zones and keeps only the parts.
	/// </summary>
	public static IReadOnlyList<MapPrefabPart> Resolve(
		IEnumerable<MapPrefabRoot> roots,
		Func<string, byte[]?> read,
		IEnumerable<string>? loose = null)
	{
		return ResolveWithZones(roots, read, loose).Parts;
	}

	#region Algorithm
	// prefabs - .prefab JSON manifests whose "objects" node is the root of a tree.
	// placement - Space.bin roots: a prefab path plus a baked matrix. A prefab reference's
	//     "components" object overrides members of the referenced object's transform, keyed
	//     "component/member/axis".
	// A node carrying a network entity opens a part; the models below it are collected into
	//     it, split by whether their branch is active. Prefab references are followed up to
	//     MaxDepth levels.
	// A BW::HeightmapPatchComponent zoneId opens a zone on the current part unless the
	//     component is disabled on the client.
	// Animation: a model below a BW::Animator counts as animated; a named part whose models
	//     are all animated is dropped.
	public static (IReadOnlyList<MapPrefabPart> Parts, IReadOnlyList<MapPrefabZone> Zones) ResolveWithZones(
		IEnumerable<MapPrefabRoot> roots,
		Func<string, byte[]?> read,
		IEnumerable<string>? loose = null)
	{
		// Caches each path's parsed document, or null when it could not be read or parsed, so a
		// prefab referenced many times is parsed once; keys ignore case.
		var documents = new Dictionary<string, JsonDocument?>(StringComparer.OrdinalIgnoreCase);
		var groups = new List<Part>();
		try
		{
			foreach (var root in roots)
			{
				var jsonRoot = load(root.Path);
				if (jsonRoot is not { } node)
					continue;

				// Unnamed container for models that are not below any entity node; Build never
				// drops it for animation.
				var part = new Part(null, root.Transform.Translation, true);
				groups.Add(part);
				// Depth 0 with a file name lets the tree's top node open a root part if it carries
				// an entity.
				walk(node, default, root.Transform, true, false, part, Path.GetFileName(root.Path), 0);
			}
			// Parts are materialized here, while the documents are still alive; Build copies only
			// strings, vectors and matrices out of the JSON.
			var resolved = groups.Select(p => p.Build(false)).OfType<MapPrefabPart>().ToList();
			var zones = groups.SelectMany(p => p.ZonesOf(false)).ToList();

			// Skips every path already in the cache, including paths that failed to load, so a
			// prefab reached through placement is never emitted again as loose.
			foreach (var path in (loose ?? []).Where(p => !documents.ContainsKey(p)).Order(StringComparer.OrdinalIgnoreCase))
			{
				var node = load(path);
				if (node is not { } document
					|| !document.TryGetProperty("components", out var components)
					|| components.ValueKind != JsonValueKind.Object
					|| !components.TryGetProperty(EntityComponent, out _))
				{
					continue;
				}
				var lone = new List<Part>();
				// Walks with an identity parent into a private list; the placeholder Part is never
				// added to it, so only entity parts land in lone.
				walk(document, default, Matrix4x4.Identity, true, false, new Part(null, default, true), Path.GetFileName(path), 0, lone);
				// Only the first part in lone is built, which is the top node's own entity part
				// since that node was required to carry the entity.
				if (lone.FirstOrDefault()?.Build(true) is { } built)
					resolved.Add(built);
				zones.AddRange(lone.FirstOrDefault()?.ZonesOf(true) ?? []);
			}

			return (resolved, zones);
		}
		finally
		{
			// Disposal returns the pooled buffers of all cached documents, including those reached
			// only through references.
			foreach (var document in documents.Values)
				document?.Dispose();
		}

		// Returns the document's "objects" object, or null when the file is missing, unparseable,
		// not an object or lacks that node.
		JsonElement? load(string path)
		{
			if (!documents.TryGetValue(path, out var document))
			{
				try
				{
					var data = read(path);
					document = data is null ? null : JsonDocument.Parse(data,
						new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = JsonDepth });
				}
				catch (JsonException)
				{
					document = null;
				}
				// A null is cached too, so a bad path is read once.
				documents[path] = document;
			}
			return document is { RootElement: { ValueKind: JsonValueKind.Object } r } && r.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Object ? objects : null;
		}

		void walk(JsonElement node, JsonElement overrides, Matrix4x4 parent, bool active, bool animated, Part part,
			string? fileName, int depth, List<Part>? parts = null)
		{
			// Stops a reference chain more than MaxDepth levels deep, which also ends reference
			// cycles.
			if (depth > MaxDepth)
				return;
			parts ??= groups;
			// Activity only ever turns off on the way down until an entity node resets it.
			active &= !hasFlag(node, "SelfInactive");

			// A reference node is replaced by its target: its own transform and children are not
			// used, only its "components" object as overrides on the target's top node.
			if (node.TryGetProperty("prefab", out var prefab) && prefab.ValueKind == JsonValueKind.String
				&& prefab.GetString() is { Length: > 0 } path)
			{
				var target = load(path);
				if (target is { } targetNode)
				{
					// Parent matrix, activity, animation state and current part pass through
					// unchanged, and the depth grows by one.
					walk(targetNode,
						node.TryGetProperty("components", out var componentOverrides) && componentOverrides.ValueKind == JsonValueKind.Object ? componentOverrides : default,
						parent, active, animated, part, Path.GetFileName(path), depth + 1, parts);
				}
				return;
			}

			var components = node.TryGetProperty("components", out var members) && members.ValueKind == JsonValueKind.Object
				? members : default;
			var local = localTransform(components, overrides);
			// With System.Numerics row vectors, local * parent applies the node's own scale,
			// rotation and translation first and then the parent's.
			var world = local * parent;

			// Only a document's top node gets a file name, so only roots and referenced prefabs
			// can open parts; entity components deeper in a tree are ignored.
			if (fileName is not null && components.ValueKind == JsonValueKind.Object && components.TryGetProperty(EntityComponent, out _))
			{
				part = new Part(fileName, world.Translation, active) { Root = depth == 0 };
				parts.Add(part);
				// The new part records the inherited activity, but its own models start active and
				// unanimated again, so Build decides how an inactive part is drawn.
				active = true;
				animated = false;
			}

			// The zone id is stored as eight uppercase hex digits, e.g. 255 becomes "000000FF",
			// and carries the branch's current activity.
			if (components.ValueKind == JsonValueKind.Object
				&& components.TryGetProperty(PatchComponent, out var patch)
				&& patch.ValueKind == JsonValueKind.Object
				&& patch.TryGetProperty("zoneId", out var zone)
				&& zone.ValueKind == JsonValueKind.Number
				&& zone.TryGetUInt32(out var zoneId)
				&& !disabledOnClient(patch))
				part.Zones.Add((zoneId.ToString("X8"), active));

			// A model is kept only when it has a non-empty name, is not disabled on the client and
			// its node's name does not end in "_simplified"; inactive branches go to Switched.
			if (components.ValueKind == JsonValueKind.Object
				&& components.TryGetProperty(ModelComponent, out var model)
				&& model.ValueKind == JsonValueKind.Object
				&& model.TryGetProperty("modelName", out var name)
				&& name.ValueKind == JsonValueKind.String
				&& name.GetString() is { Length: > 0 } modelName
				&& !disabledOnClient(model)
				&& !nameOf(node).EndsWith("_simplified", StringComparison.OrdinalIgnoreCase))
			{
				(active ? part.Models : part.Switched).Add(new MapPrefabModel(modelName.Replace('\\', '/'), world));
				// Counts animated models from Models and Switched alike, so Build can compare it
				// with their combined total.
				if (animated || components.TryGetProperty("BW::Animator", out _))
					part.Animated++;
			}

			// Children inherit animation from any Animator on this node or above it, up to the
			// next entity part.
			animated |= components.ValueKind == JsonValueKind.Object && components.TryGetProperty("BW::Animator", out _);

			// Children get no overrides or file name, the same depth and this node's world matrix
			// as parent; non-object entries are skipped.
			if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
			{
				foreach (var child in children.EnumerateArray())
				{
					if (child.ValueKind == JsonValueKind.Object)
						walk(child, default, world, active, animated, part, null, depth, parts);
				}
			}
		}
	}

	/// <summary>
	/// Returns an empty string when "name" is missing or not a string.
	/// </summary>
	private static string nameOf(JsonElement node) =>
		node.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString() ?? "" : "";

	/// <summary>
	/// True when the node's "flags" array contains the flag as a string; any other shape counts as
	/// absent.
	/// </summary>
	private static bool hasFlag(JsonElement node, string flag)
	{
		if (node.TryGetProperty("flags", out var flags) && flags.ValueKind == JsonValueKind.Array)
		{
			foreach (var item in flags.EnumerateArray())
			{
				if (item.ValueKind == JsonValueKind.String && item.ValueEquals(flag))
					return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True when the component's "disabledDomains" array lists "Client".
	/// </summary>
	private static bool disabledOnClient(JsonElement component)
	{
		if (component.TryGetProperty("disabledDomains", out var domains) && domains.ValueKind == JsonValueKind.Array)
		{
			foreach (var domain in domains.EnumerateArray())
			{
				if (domain.ValueKind == JsonValueKind.String && domain.ValueEquals("Client"))
					return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Starts from zero position and rotation and unit scale, reads each axis present in the
	/// transform component, then applies overrides per axis.
	/// </summary>
	private static Matrix4x4 localTransform(JsonElement components, JsonElement overrides)
	{
		var position = Vector3.Zero;
		var rotation = Vector3.Zero;
		var scale = Vector3.One;
		if (components.ValueKind == JsonValueKind.Object
			&& components.TryGetProperty(TransformComponent, out var transform) && transform.ValueKind == JsonValueKind.Object)
		{
			position = vector(transform, "position", position);
			rotation = vector(transform, "rotation", rotation);
			scale = vector(transform, "scale", scale);
		}
		if (overrides.ValueKind == JsonValueKind.Object)
		{
			foreach (var entry in overrides.EnumerateObject())
			{
				// An override such as "TransformComponent/position/y": 3 sets only position.Y to
				// 3; keys with other prefixes, non-numeric values or other than two segments after
				// the prefix are skipped.
				if (!entry.Name.StartsWith(TransformComponent + "/", StringComparison.Ordinal) || entry.Value.ValueKind != JsonValueKind.Number)
					continue;
				var value = entry.Value.GetSingle();
				var segments = entry.Name[(TransformComponent.Length + 1)..].Split('/');
				if (segments.Length != 2)
					continue;
				switch (segments[0])
				{
					case "position": position = with(position, segments[1], value); break;
					case "rotation": rotation = with(rotation, segments[1], value); break;
					case "scale": scale = with(scale, segments[1], value); break;
				}
			}
		}
		return Compose(position, rotation, scale);
	}

	/// <summary>
	/// Builds scale, then rotation, then translation for row vectors; e.g. rotationDegrees.Y of 90
	/// becomes a yaw of π/2 radians.
	/// </summary>
	public static Matrix4x4 Compose(Vector3 position, Vector3 rotationDegrees, Vector3 scale)
	{
		const float radiansPerDegree = MathF.PI / 180f;
		return Matrix4x4.CreateScale(scale)
			// Rotations are in degrees: Y is yaw, X pitch, Z roll.
			* Matrix4x4.CreateFromYawPitchRoll(rotationDegrees.Y * radiansPerDegree, rotationDegrees.X * radiansPerDegree, rotationDegrees.Z * radiansPerDegree)
			* Matrix4x4.CreateTranslation(position);
	}

	/// <summary>
	/// An unknown axis name leaves the vector unchanged.
	/// </summary>
	private static Vector3 with(Vector3 vector, string axis, float value) => axis switch
	{
		"x" => vector with { X = value },
		"y" => vector with { Y = value },
		"z" => vector with { Z = value },
		_ => vector,
	};

	/// <summary>
	/// Each axis that is missing or not a number keeps its fallback value, so a partial "scale" of
	/// {"x": 2} yields (2, 1, 1).
	/// </summary>
	private static Vector3 vector(JsonElement parent, string name, Vector3 fallback)
	{
		if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
			return fallback;
		float axis(string key, float standard) =>
			value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.Number ? item.GetSingle() : standard;
		return new(axis("x", fallback.X), axis("y", fallback.Y), axis("z", fallback.Z));
	}

	/// <summary>
	/// Per-part state while walking: Models holds models from active branches, Switched those from
	/// inactive ones, and Zones holds hex ids with their branch activity.
	/// </summary>
	private sealed class Part
	{
		public Part(string? name, Vector3 position, bool active) { Name = name; Position = position; Active = active; }
		public string? Name { get; }
		public Vector3 Position { get; }
		public bool Active { get; }
		public List<MapPrefabModel> Models { get; } = [];
		public List<MapPrefabModel> Switched { get; } = [];
		/// <summary>
		/// Number of collected models that sit below an Animator.
		/// </summary>
		public int Animated { get; set; }
		public bool Root { get; init; }
		public List<(string Id, bool Active)> Zones { get; } = [];

		/// <summary>
		/// Loose zones lose the part position and are never marked active as a part.
		/// </summary>
		public IEnumerable<MapPrefabZone> ZonesOf(bool loose) => Zones.Select(z =>
			new MapPrefabZone(z.Id, Name, loose ? default : Position, Active && !loose, Root, z.Active, loose));

		/// <summary>
		/// E.g. a named, non-root, active part with no Models and two Switched draws both and is
		/// not marked active; if both are animated it returns null.
		/// </summary>
		public MapPrefabPart? Build(bool loose)
		{
			// A named part that is loose, or not a root and either inactive or without active
			// models, draws its switched models as well and is not marked active.
			var drawsSwitched = Name is not null && (loose || !Root && (!Active || Models.Count == 0));
			var drawn = drawsSwitched ? Models.Concat(Switched).ToList() : Models;
			// Unnamed parts are never dropped for animation, only for being empty.
			if (drawn.Count == 0 || Name is not null && Animated == Models.Count + Switched.Count)
				return null;
			return new MapPrefabPart(Name, loose ? default : Position, Active && !drawsSwitched, drawn, loose, Root);
		}
	}
	#endregion Algorithm
}
