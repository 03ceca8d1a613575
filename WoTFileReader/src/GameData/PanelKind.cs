/*
 * An enumeration of four vehicle panel kinds, from Tank to Wheeled.
 */
namespace WoTFileReader.GameData;
public enum PanelKind
{
    Tank,
    AtSpg,
    Spg,
    Wheeled,
}
