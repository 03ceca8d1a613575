/*
 * An int-backed quality level where High is 0, so the default value means High.
 */
namespace WoTFileReader.Replay;
public enum GraphicsQuality : int
{
    High,
    Medium,
    Low,
}
