#pragma warning disable CS0219 // Variable is assigned but its value is never used
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WoTFileReader.ReplayData
{
    [JsonSourceGenerationOptions(
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    )]
    [JsonSerializable(typeof(ReplayOverview))]
    [JsonSerializable(typeof(BattleResult))]
    [JsonSerializable(typeof(Dictionary<string, VehicleData>))]
    [JsonSerializable(typeof(RecorderStats))]
    internal partial class ReplayJsonContext : JsonSerializerContext
    {
    }
}
