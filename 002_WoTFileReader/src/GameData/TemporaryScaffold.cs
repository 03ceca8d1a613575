// TEMPORARY scaffold: deleted when the real members are written in GameDataReader.cs and EquipmentReader.cs.
namespace WoTFileReader.GameData
{
    public partial class GameDataReader
    {
        private static (IReadOnlyList<VehicleDefinition> vehicles, IReadOnlyList<MissionDefinition> missions) readItemDefinitions(string gameDirectory) => throw new NotImplementedException();
    }
}
namespace WoTFileReader.Armor
{
    public static partial class EquipmentReader
    {
        private static string? FallbackVehicle(string? fallbackXml, int level, List<string> roleTags) => throw new NotImplementedException();
        private static bool matches(WoTFileReader.GameData.PackedXmlNode variant, int level, IReadOnlyList<string> tags) => throw new NotImplementedException();
    }
}
