using System.Text.Json.Serialization;
using WoTFileReader.Statistics;

namespace WoTFileReader.Settings;

[JsonSourceGenerationOptions(WriteIndented = true,
    UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal partial class SettingsJsonContext : JsonSerializerContext
{
}
