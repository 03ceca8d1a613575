namespace WoTFileReader.Replay;

/// <summary>A change to a device (module) of the vehicle.</summary>
public readonly record struct OwnDeviceChange(float Time, int Extra, int Code);
