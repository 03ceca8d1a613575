using System.Threading;
using WoTFileReader.GameData;

namespace WoTFileReader.Replay;

/// <summary>Was eine Kartenversion außer den Bildern mitbringt.</summary>
public sealed record MapScenery(GroundTextures? Ground, MapEnvironment Environment,
	IReadOnlyList<WaterBody> Water, SkyImage? Sky)
{
	/// <summary>Nichts; Wasser und Himmel fehlen oder ihre Datei ist unlesbar.</summary>
	public static MapScenery Empty { get; } = new(null, MapEnvironment.Default, [], null);
}

/// <summary>
/// Lädt für die Kartenansicht, was eine Kartenversion außer den Bildern mitbringt:
/// Bodenbilder, Wasserflächen, Licht und Himmel.
/// </summary>
public static class MapSceneryLoader
{
	/// <summary>
	/// Das für die Karte anzulegende: die Oberflächenbilder des Geländes, die Wasserflächen,
	/// die Umgebung der Karte und ihr Himmel. Was fehlt oder nicht lesbar ist, das fehlt.
	/// </summary>
	public static MapScenery Load(string gameDirectory, string mapName, GraphicsProfile graphics, CancellationToken token = default)
	{
		using MapContentFiles files = new(gameDirectory, mapName);
		// Each part runs through its own attempt, so a failure in one still leaves the others
		// loaded.
		GroundTextures? ground = attempt("Boden", mapName, token,
			() => GroundTextureLoader.Load(gameDirectory, mapName, files, graphics, token));

		// A missing space.bin gives null, and so does a failed parse; both end as an empty list.
		IReadOnlyList<WaterBody> water = attempt("Wasser", mapName, token,
			() => files.Read("spaces/" + mapName + "/space.bin") is { } data ? WaterReader.Parse(data) : null)
			?? [];

		Surroundings? surroundings = attempt("Licht und Himmel", mapName, token,
			() => readEnvironment(files, mapName, graphics));
		return new(ground, surroundings?.Environment ?? MapEnvironment.Default, water, surroundings?.Sky);
	}

	/// <summary>Die Umgebung der für die Karte anzulegenden Version.</summary>
	private sealed record Surroundings(MapEnvironment Environment, SkyImage? Sky);

	/// <summary>
	/// Die Umgebung der für die Karte anzulegenden Version: ihr Ordner steht in der
	/// environments.xml der Karte, das Licht in dessen environment.xml, der Himmel in der
	/// Skybox des Ordners.
	/// </summary>
	private static Surroundings? readEnvironment(MapContentFiles files, string mapName, GraphicsProfile graphics)
	{
		byte[]? listing = files.Read("spaces/" + mapName + "/environments/environments.xml");
		string? path = listing is null ? null : MapEnvironmentReader.ActiveFolder(PackedXml.Parse(listing), mapName);
		byte[]? weather = path is null ? null : files.Read(path + "/environment.xml");
		// A missing file anywhere in this chain gives null, which means the default environment
		// and no sky.
		if (weather is null) return null;

		MapEnvironment environment = MapEnvironmentReader.Parse(PackedXml.Parse(weather));
		SkyImage? sky = null;
		byte[]? skybox = files.Read(path + "/skydome/forward/skybox.visual_processed");
		// The sky is optional. A missing skybox or texture, or an image that does not decode,
		// leaves it null while the light is kept.
		if (skybox is not null)
		{
			string? texture = MapEnvironmentReader.SkyTexture(PackedXml.Parse(skybox));
			if (texture is not null && files.Read(texture) is { } image)
			{
				PackedTexture? decoded = PackedTexture.Read(image, graphics.SkyTextureSize);
				if (decoded is not null) sky = new SkyImage(decoded);
			}
		}

		return new Surroundings(environment, sky);
	}

	private static T? attempt<T>(string part, string mapName, CancellationToken token, Func<T?> read) where T : class
	{
		try
		{
			// Checked before every part; cancellation is excluded from the catch below, so it
			// always reaches the caller.
			token.ThrowIfCancellationRequested();
			return read();
		}
		// Eine unlesbare Datei (kein WoT-Karteninhalt, anderes Format) ist kein Bruch der Ansicht.
		catch (Exception caught) when (caught is not OperationCanceledException && ErrorLog.IsRecoverable(caught))
		{
			ErrorLog.Write("Umgebung der Karte lesen (" + part + "): " + mapName, caught);
			return null;
		}
	}
}
