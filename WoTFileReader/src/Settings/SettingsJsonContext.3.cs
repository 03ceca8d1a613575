using System.Text.Json.Serialization;

namespace WoTFileReader.Settings;

/// <summary>AOT JSON context for settings and chart definitions (source gen; `WriteIndented`).</summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(AppSettings))]
internal partial class SettingsJsonContext : JsonSerializerContext;
