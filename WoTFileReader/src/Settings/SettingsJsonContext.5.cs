using System.Text.Json.Serialization;

namespace WoTFileReader.Settings;

/// <summary>Source-generated JSON metadata for all settings-related types.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal partial class SettingsJsonContext : JsonSerializerContext;
