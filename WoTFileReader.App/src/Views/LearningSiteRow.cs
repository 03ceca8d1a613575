using Avalonia.Media;

namespace WoTFileReader.App.Views;

/// <summary>Ресурсы для обучения: сайт с назначением и короткой иконкой.</summary>
public sealed record LearningSiteRow(string Name, string Description, string Url, Geometry Icon);
