namespace WoTFileReader.Replay;

/// <summary>A change of the shell the gun is set to.</summary>
public readonly record struct OwnShellSetting(float Time, bool Next, int Shell);
