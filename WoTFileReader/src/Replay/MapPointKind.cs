/*
 * Kinds of marked map point: base, spawn and control point.
 */
namespace WoTFileReader.Replay;
public enum MapPointKind
{
    Base,
    Spawn,
    ControlPoint,
}
