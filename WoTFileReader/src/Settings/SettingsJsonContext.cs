namespace WoTFileReader.Settings;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(
  WriteIndented = true,
  UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal partial class SettingsJsonContext : JsonSerializerContext
{
}
