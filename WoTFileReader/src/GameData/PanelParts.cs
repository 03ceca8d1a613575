/*
 * Records for a named part with critical and destroyed RGBA images.
 */
namespace WoTFileReader.GameData;

public sealed record PanelImage(int Width, int Height, byte[] Rgba, float X, float Y, bool Mirrored = false);

public sealed record PanelPart(string Name, bool OnTurret, PanelImage Critical, PanelImage Destroyed);
