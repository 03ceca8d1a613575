/*
 * Builds file paths for PNG images under one root folder, which defaults to an "assets" folder
 * inside the application data directory. Vehicle, map and efficiency images each get their own
 * subfolder. Nothing here checks that the files exist.
 */
namespace WoTFileReader.GameData;

using System.IO;

// Wo die PNGs (vehicles/maps/efficiency) auf der Platte liegen.
public class AssetPaths
{
	public AssetPaths(string? root = null) => Root = root ?? Path.Combine(AppPaths.DataDirectory, "assets");

	public string Root { get; }

	public string VehicleLarge(string vehicleTag) => Path.Combine(Root, "vehicles", "large", fileName(vehicleTag));

	public string VehicleSmall(string vehicleTag) => Path.Combine(Root, "vehicles", "small", fileName(vehicleTag));

	public string MapSmall(string mapName) => Path.Combine(Root, "maps", "small", mapName + ".png");

	public string MapLarge(string mapName) => Path.Combine(Root, "maps", "large", mapName + ".png");

	public string Efficiency(string name) => Path.Combine(Root, "efficiency", name + ".png");

	/// <summary>
	/// Each colon becomes a hyphen, so tag "a:b" maps to "a-b.png".
	/// </summary>
	private static string fileName(string vehicleTag) => vehicleTag.Replace(':', '-') + ".png";

	public static AssetPaths Default { get; } = new();
}
