namespace WoTFileReader.Storage;

/// <summary>
/// A battle achievement: its id, <see cref="Title"/>, <see cref="Description"/> and
/// <see cref="IconPath"/>.
/// </summary>
public record AchievementInfo(int Id, string Title, string Description, string IconPath);
