namespace WoTFileReader.GameData;

/// <summary>What the caller should do about a game directory's data.</summary>
/// <param name="Available">False when the data cannot be used at all.</param>
/// <param name="Refreshed">False when the existing cache still matches this installation and needs no re-reading.</param>
/// <param name="Message">The reason, for the user.</param>
public record GameDataStatus(bool Available, bool Refreshed, string Message);
